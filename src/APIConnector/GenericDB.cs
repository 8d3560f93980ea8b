/*
 * Identifies a purchasable item by its kind and numeric id, and GetDefault returns the given kind
 * with id 0.
 */
namespace APIConnector { 
	public class BuyableItem
{
	public BuyableItemType type;
	public enum BuyableItemType {Shape, Sigil, Gem, Die, ChatPack, ClanShape, ClanSigil, ClanGem };
	public int id;
    public static BuyableItem GetDefault(BuyableItemType type)
    {
		return new BuyableItem() { type = type,id=0};
    }
}
}
