// Stand-in for the game's scene flow and helpers (SceneLoader, FejdStartup, Game, Localization, Utils, string hash), for running the plug-in outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // deterministic 32-bit string hash: even characters feed one accumulator, odd ones the other
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = 5381;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 >= str.Length || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
}

// the startup splash: shows the game logo for a while, then hands over to the menu
public class SceneLoader : MonoBehaviour
{
    public float m_logoTime = 2f;
    public bool m_done;
    private GameObject gameLogo;
    private float m_timer;

    // the logo stands in the scene before Start runs, as a serialized field would
    private void Awake()
    {
        if (gameLogo != null) return;
        var canvas = new GameObject("SplashCanvas", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);
        gameLogo = new GameObject("GameLogo", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        gameLogo.transform.SetParent(canvas.transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        gameLogo.SetActive(true);
        m_timer = 0f;
    }

    private void Update()
    {
        if (m_done) return;
        m_timer += Time.deltaTime;
        if (m_timer >= m_logoTime) { gameLogo.SetActive(false); m_done = true; }
    }
}

// the main menu; LoadMainScene raises its loading screen
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    public GameObject m_loading;
    public bool m_mainSceneLoading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_instance = this;
        if (m_loading == null)
        {
            m_loading = new GameObject("Loading", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            m_loading.transform.SetParent(transform, false);
            new GameObject("LoadingText", typeof(RectTransform)).transform.SetParent(m_loading.transform, false);
        }
        m_loading.SetActive(false);
        m_mainSceneLoading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainScene()
    {
        // This only shows the loading object and sets the flag. No scene is loaded in this stub,
        // unlike the game's menu, which goes on to load the main scene.
        m_loading.SetActive(true);
        m_mainSceneLoading = true;
    }

    public void OnWorldStart() { LoadMainScene(); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new List<int>();
    public string[] m_portalPrefabs = { "portal_wood", "portal_stone", "portal" };

    private void Awake()
    {
        instance = this;
        foreach (string p in m_portalPrefabs) PortalPrefabHash.Add(p.GetStableHashCode());
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

// replaces $tokens with their translations; unknown tokens are left as they are
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    /// <summary>
    /// This table holds only these five words, while the game fills its table from its language
    /// files. In this stub, any other $token passes through Localize unchanged.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "inventory_craftbutton", "Craft" }, { "inventory_upgradebutton", "Upgrade" }, { "inventory_repairbutton", "Repair" },
        { "msg_repaired", "Repaired" }, { "menu_loading", "Loading..." },
    };

    public void AddWord(string key, string value) { m_translations[key] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string key = text.Substring(i + 1, j - i - 1);
            sb.Append(m_translations.TryGetValue(key, out string v) ? v : text.Substring(i, j - i));
            i = j - 1;
        }
        return sb.ToString();
    }
}
