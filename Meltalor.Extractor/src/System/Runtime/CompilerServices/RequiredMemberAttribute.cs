namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared in this namespace so the compiler can use the required-member feature on a target
    /// framework whose base library lacks this type.
    /// </summary>
    public class RequiredMemberAttribute : Attribute
    {
    }
}
