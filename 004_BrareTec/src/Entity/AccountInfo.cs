/*
 * Account record serialized with MessagePack. Each field's MessagePackMember index fixes its slot
 * in the packed data, so changing an index changes the wire format.
 */
using MsgPack.Serialization;

namespace BrareTec.Entity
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
        /// This is packed as a boolean, so it holds a flag and never the password text.
        /// </summary>
        [MessagePackMember(7)]
        public bool password;

    }
}
