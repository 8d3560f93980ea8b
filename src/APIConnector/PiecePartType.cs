/*
 * Lists the six kinds of piece part: three plain ones and three clan ones.
 */
namespace APIConnector
{
    public enum PiecePartType
    {
        Shape,
        Sigil,
        Gem,
        ClanShape,
        ClanSigil,
        ClanGem
    }
}
