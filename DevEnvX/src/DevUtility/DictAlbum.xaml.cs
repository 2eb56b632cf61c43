/*
 * Dictionary album reading albums/dict/list.json and remembering its page under DictAlbum.
 */
namespace DevEnvX.DevUtility
{
    class DictAlbum : BaseAlbum
    {
        public override string Pref { get; } = "DictAlbum";
        public override string DataFile { get; } = "albums/dict/list.json";
        public DictAlbum()
        {

        }
    }
}
