/*
 * Declares a rendered element subtype that adds no members or behaviour of its own.
 */
namespace QuanoRen.JigElements
{
    public class RenderedPart : RenderedElement
    {
    }
}
