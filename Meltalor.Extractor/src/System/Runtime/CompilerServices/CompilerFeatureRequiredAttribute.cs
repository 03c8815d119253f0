namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Same purpose: the compiler emits this attribute by name for newer language features. The
    /// name argument is accepted and not kept.
    /// </summary>
    public class CompilerFeatureRequiredAttribute : Attribute
    {
        public CompilerFeatureRequiredAttribute(string name)
        {
        }
    }
}
