/*
 * Email album reading albums/email/list.json and remembering its page under EmailAlbum.
 */
namespace DevEnvX.DevUtility
{
    class EmailAlbum : BaseAlbum
    {
        public override string Pref { get; } = "EmailAlbum";
        public override string DataFile { get; } = "albums/email/list.json";
        public EmailAlbum()
        {

        }
    }
}
