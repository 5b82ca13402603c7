/*
 * Carries a list of group token strings under the lower-case property name groupTokenList.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class SyncBaseJSONWebSelvedex
    {
        private List<string> _groupTokenList;

        public List<string> groupTokenList { get => _groupTokenList; set => _groupTokenList = value; }
    }
}
