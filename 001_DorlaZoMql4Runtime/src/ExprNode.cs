/*
 * Base record for expression nodes, holding only the source line.
 */
namespace DorlaZo.Mql4Runtime
{
    public record ExprNode(int Line);
}
