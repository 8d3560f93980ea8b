/*
 * Registers a placeholder store under the name Bazaar when the purchasing system configures this
 * module.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;

public class BazaarModule : AbstractPurchasingModule {
	public BazaarModule() {}

	/// <summary>
	/// Configure this instance.
	/// </summary>
	public override void Configure() {
		RegisterStore("Bazaar", new BazaarStore());
		Debug.Log("Dummy BazaarModule configured.");
	}
}
