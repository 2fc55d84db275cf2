/*
 * Declares the log severity levels and the two temporary key kinds, plus two internal attribute
 * types in the Microsoft.CodeAnalysis and System.Runtime.CompilerServices namespaces.
 */
using System;

namespace BrareTec
{
    public enum CalvilorLogLevel
    {
        /// <summary>
        /// The explicit zero makes the levels rise with severity, from Debug 0 to Error 3.
        /// </summary>
        Debug = 0,
        Info,
        Warn,
        Error
    }
}

namespace BrareTec.Utils
{
    public enum CosTmpKeyType
    {
        Resources = 0,
        Data
    }
}

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
