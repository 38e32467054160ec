using System;

namespace System.Runtime.CompilerServices
{
    // Attribut de module émis par les compilateurs récents pour les règles de sécurité des références.
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}
