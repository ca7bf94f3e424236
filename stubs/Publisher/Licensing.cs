// Stand-in for the maker's licensing library (pellenix.licensing), which no registry serves. It can
// verify no licence and always refuses: Status is never Ok and Check returns false, whatever the name,
// file, flags or credentials. No key, file, setting or date makes it pass.
namespace pellenix.licensing
{
    public enum LicenseStatus
    {
        Ok,
        NotVerified
    }

    public class License
    {
        // The meaning of the two flags is the real library's; the stand-in ignores them.
        public License(string name, string file, bool flag1, bool flag2)
        {
        }

        public LicenseStatus Status
        {
            get { return LicenseStatus.NotVerified; }
        }

        public string LastErrorMsg
        {
            get { return "No licence can be verified: the licensing library is a stand-in."; }
        }

        public bool Check(object credentials)
        {
            return false;
        }
    }
}
