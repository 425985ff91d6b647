// Stand-in for the game's additions to Unity's UI (UnityEngine.UI.Youthcat) and its built-in
// config assets, which cannot be had here.
namespace UnityEngine.UI.Youthcat
{
    public partial class TextIconMapping : ScriptableObject
    {
        [System.Serializable]
        public partial class IconConfig
        {
            public string tag;
            public Sprite sprite;
        }

        public IconConfig[] iconMappings = new IconConfig[0];

        /// <summary>How many of the mappings carry a tag.</summary>
        public int countInUse
        {
            get
            {
                int n = 0;
                if (iconMappings != null) foreach (IconConfig c in iconMappings) if (c != null && !string.IsNullOrEmpty(c.tag)) n++;
                return n;
            }
        }
    }
}
