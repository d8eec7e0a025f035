// Stand-in for the CredentialManagement package (a wrapper of the Windows Credential Manager), which
// is not served here. Only what the uploaders call: CredentialSet.Load() lists the stored
// credentials; this machine has no Windows credential store, so it finds none.
using System.Collections.Generic;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1,
        DomainPassword = 2
    }

    public class Credential
    {
        public CredentialType Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
    }

    public class CredentialSet : List<Credential>
    {
        public CredentialSet Load()
        {
            Clear();
            return this;
        }
    }
}
