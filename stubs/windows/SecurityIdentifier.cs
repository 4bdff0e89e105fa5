// Stands in for the Windows security identifier and the named pipe's access control, which this
// machine lacks: compiled into the agent only when it is built off Windows. The platform's named
// pipe has no ACL here, so the rules are kept but not applied to the pipe.
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.Principal
{
    internal sealed class SecurityIdentifier
    {
        public string Value { get; }

        /// <summary>Takes the S-1-… form only: an authority under 2^48 and at most 15 sub-authorities.</summary>
        public SecurityIdentifier(string sddlForm)
        {
            ArgumentNullException.ThrowIfNull(sddlForm);
            var parts = sddlForm.Split('-');
            if (parts.Length is < 3 or > 18 || parts[0] != "S" || parts[1] != "1"
                || !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var authority) || authority >= 1UL << 48
                || !parts.Skip(3).All(part => uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                throw new ArgumentException("Value was invalid.", nameof(sddlForm));
            Value = sddlForm;
        }

        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) : this(sidType switch
        {
            WellKnownSidType.LocalSystemSid => "S-1-5-18",
            WellKnownSidType.LocalServiceSid => "S-1-5-19",
            _ => throw new ArgumentException("Well-known SID not known here.", nameof(sidType))
        }) { }

        public override string ToString() => Value;
    }
}

namespace System.IO.Pipes
{
    internal sealed record PipeAccessRule(SecurityIdentifier Identity, PipeAccessRights Rights, AccessControlType Type);

    internal sealed class PipeSecurity
    {
        private readonly List<PipeAccessRule> rules = [];
        public void AddAccessRule(PipeAccessRule rule) => rules.Add(rule);
    }

    internal static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode,
            PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
            => new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
    }
}
