namespace Microsoft.CodeAnalysis
{
    // Marqueur des types embarqués par le compilateur.
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
