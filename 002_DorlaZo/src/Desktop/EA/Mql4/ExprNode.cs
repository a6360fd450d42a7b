namespace DorlaZo.Desktop.EA.Mql4
{
    /// <summary>
    /// Base of every expression node; Line takes part in equality.
    /// </summary>
    public record ExprNode(int Line);
}
