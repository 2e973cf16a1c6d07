/*
 * Version record built from multiloop fields: major and minor numbers converted from hexadecimal,
 * plus free-text info, under the constant Id '0'.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class VersionMessage : MLPMessageBase, IMLPMessage
    {
        public static string ID = "0";

        public int Major { get; set; }
        public int Minor { get; set; }
        public string Info { get; set; }

        public VersionMessage() : base() { }

        /// <summary>
        /// Needs at least seven fields, since Data[2] is read.
        /// </summary>
        public VersionMessage(string[] fields) : base(fields) {
            Major = Utils.FromHexToNumber(Data[0]);
            Minor = Utils.FromHexToNumber(Data[1]);
            Info = Data[2];
        }

        public override string GetId()
        {
            return VersionMessage.ID;
        }

        public override void SetId(string value)
        {
        }
    }
}
