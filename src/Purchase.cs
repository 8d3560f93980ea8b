/*
 * Plain holder for one purchase record: order, token, payload, product, state, time and raw JSON.
 */
using UnityEngine;

public class Purchase
{
		public string orderId;
		public string purchaseToken;
		public string payload;
		public string packageName;
		public int purchaseState;
		public string purchaseTime;

		public string productId;
		
		public string json;

    public Purchase()
    {
    }
}
