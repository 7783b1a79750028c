// Stand-in for members the project's Modules need on types other helpers own (Unity): not the real libraries.
namespace UnityEngine
{
    /// needed by Modules.Characters.CharacterBase: the stand-in reads no bundle format, so a bundle never loads.
    public partial class AssetBundle
    {
        public static AssetBundle LoadFromFile(string path) => null;
    }
}
