/*
 * Account record serialized with MessagePack, where each field's position on the wire comes from
 * its MessagePackMember index.
 */
using SolriNo;
using MsgPack.Serialization;

namespace SolriNo.Entity
{
    public class AccountInfo
    {
        [MessagePackMember(0)]
        public string accountId;
        [MessagePackMember(1)]
        public string username;
        [MessagePackMember(2)]
        public string phone;
        [MessagePackMember(3)]
        public string organizationId;
        [MessagePackMember(4)]
        public string token;
        [MessagePackMember(5)]
        public string wxUnionid;
        [MessagePackMember(6)]
        public string wxHeadimgurl;
        /// <summary>
        /// This is a yes/no flag, not password text; changing any index breaks reading data
        /// serialized earlier.
        /// </summary>
        [MessagePackMember(7)]
        public bool password;
    }

    
}
