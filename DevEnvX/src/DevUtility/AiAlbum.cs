/*
 * Gives the BaseAlbum behaviour its own preference key and JSON list file.
 */
using DevEnvX.DevUtility;

namespace DevEnvX.DevUtility
{
    class AiAlbum : BaseAlbum
    {
        public override string Pref { get; } = "AiAlbum";
        public override string DataFile { get; } = "albums/ai/list.json";
    }

}
