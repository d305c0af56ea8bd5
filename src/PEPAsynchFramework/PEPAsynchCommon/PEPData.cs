/*
 * Holds one message's values, namely identity fields, tags, field dictionaries and transaction
 * counts, which SetPEPData copies onto the client; empty overrides fall back to defaults, and
 * empty tags or pairs are skipped.
 */
using System.Collections.Generic;
using Sage.PEP.Client;

namespace PEPAsynchCommon
{ 
    public class PEPData
    {
        public string PEPURLOverride;
        public string applicationIDOverride;
        public string applicationID;
        public string Tag1;
        public string Tag2;
        public Dictionary<string, string> CustomEnvironmentFields;
        public Dictionary<string, string> ApplicationDataFields;
        public IEnumerable<KeyValuePair<PEPTransCountType, int>> TransactionCounts;

        public string SageIdentityAtlasID = "";
        public string SageIdentityCustomerID = "";
        public string SageIdentityUserID = "";
        public string SageIdentityProductKey = "";
    }
}
