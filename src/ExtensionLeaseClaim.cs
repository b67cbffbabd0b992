using System;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// One resource a feature claims for itself alone: a hook (a patched method or a save-data id)
    /// or a named element of a XAML resource. Two claims are the same claim when kind and target
    /// match, so a host can refuse a claim that another feature already holds.
    /// </summary>
    internal sealed class ExtensionLeaseClaim : IEquatable<ExtensionLeaseClaim>
    {
        internal string Kind { get; }
        internal string Target { get; }

        private ExtensionLeaseClaim(string kind, string target)
        {
            Kind = kind;
            Target = target;
        }

        internal static ExtensionLeaseClaim Hook(string name)
        {
            return new ExtensionLeaseClaim("hook", name);
        }

        /// <summary>
        /// The asset path and the element name make one target: "asset#element".
        /// </summary>
        internal static ExtensionLeaseClaim UiElement(string asset, string element)
        {
            return new ExtensionLeaseClaim("ui", asset + "#" + element);
        }

        public bool Equals(ExtensionLeaseClaim other)
        {
            return other != null &&
                string.Equals(Kind, other.Kind, StringComparison.Ordinal) &&
                string.Equals(Target, other.Target, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ExtensionLeaseClaim);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Kind) * 31 + StringComparer.Ordinal.GetHashCode(Target);
        }

        public override string ToString()
        {
            return Kind + ":" + Target;
        }
    }
}
