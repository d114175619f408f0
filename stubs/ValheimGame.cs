// Stand-in for Valheim's game (assembly_valheim): the game session with its profile, the player with
// inventory and skills, the start screen, the item database and the localization. Not a game: the player
// spawns once the server is connected, and only what the host types changes the inventory and skills.
// Player data is written in the layout IxdaRen's PlayerDataView reads. Patched methods are kept out of line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    const float IntroSeconds = 2f;

    public static Game instance;
    static string m_profileFilename;
    static FileHelpers.FileSource m_profileFileSource;
    PlayerProfile m_playerProfile;
    bool m_shuttingDown;
    bool m_queuedIntro;
    float m_introEnds;
    bool m_toStartScene;

    /// <summary>The character that the next game plays, as chosen on the start screen.</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profileFilename = filename;
        m_profileFileSource = fileSource;
    }

    void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_profileFilename, m_profileFileSource);
        m_playerProfile.Load();
        m_queuedIntro = m_playerProfile.m_firstSpawn;
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public bool IsShuttingDown() { return m_shuttingDown; }

    /// <summary>The valkyrie's ride after a first spawn; with queued, also a ride still to come.</summary>
    public bool InIntro(bool queued) { return Time.realtimeSinceStartup < m_introEnds || (queued && m_queuedIntro); }

    void Update()
    {
        if (m_toStartScene)
        {
            m_toStartScene = false;
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
        }
        else if (!m_shuttingDown && Player.m_localPlayer == null)
        {
            UpdateRespawn();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRespawn()
    {
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        var player = new Player();
        m_playerProfile.LoadPlayerData(player);
        PlayerProfile.WorldPlayerData world = m_playerProfile.GetWorldData(ZNet.instance.GetWorldUID());
        Console.WriteLine(m_playerProfile.GetName() + " spawned " + (world.m_haveLogoutPoint ? "at the logout point" : "at the start"));
        if (m_queuedIntro)
        {
            m_queuedIntro = false;
            m_introEnds = Time.realtimeSinceStartup + IntroSeconds;
        }
        m_playerProfile.m_firstSpawn = false;
        Player.m_localPlayer = player;
        ZNet.instance.SetCharacterID();
    }

    /// <summary>The player's state into the profile, then the profile to disk; the stand-in saves at once
    /// even when asked to save in the background.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool inBackground)
    {
        if (Player.m_localPlayer != null)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
            if (setLogoutPoint) m_playerProfile.GetWorldData(ZNet.instance.GetWorldUID()).m_haveLogoutPoint = true;
        }
        m_playerProfile.Save();
    }

    /// <summary>Leaves the world: saves, closes the connection and, on the next frame, shows the start screen.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true, false);
        ZNet.instance.Shutdown();
        Player.m_localPlayer = null;
        m_toStartScene = changeToStartScene;
    }
}

public class FejdStartup : MonoBehaviour
{
    public TMP_Text m_connectionFailedError = new TMP_Text();
    public GameObject m_connectionFailedPanel = new GameObject("ConnectionFailed");

    /// <summary>The start screen: the last connection's error is shown on it, and its text goes to the console.</summary>
    void Awake()
    {
        m_connectionFailedPanel.SetActive(false);
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (status != ZNet.ConnectionStatus.None && status != ZNet.ConnectionStatus.Connecting && status != ZNet.ConnectionStatus.Connected)
        {
            ShowConnectError();
        }
        Console.WriteLine("start screen" + (m_connectionFailedPanel.activeSelf ? ": " + m_connectionFailedError.text : ""));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ShowConnectError()
    {
        // Valheim shows a localized message chosen for each status; this stub shows the enum's
        // name instead.
        m_connectionFailedError.text = "Connection failed: " + ZNet.GetConnectionStatus();
        m_connectionFailedPanel.SetActive(true);
    }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Player
{
    const int Version = 34;

    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();
    readonly Skills m_skills = new Skills();
    float m_maxHealth = 25f;
    float m_health = 25f;
    float m_maxStamina = 75f;
    float m_timeSinceDeath = 999999f;
    string m_guardianPower = "";
    float m_guardianPowerCooldown;
    readonly List<string> m_knownRecipes = new List<string>();
    readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    readonly List<string> m_knownMaterial = new List<string>();
    readonly List<string> m_shownTutorials = new List<string>();
    readonly List<string> m_uniques = new List<string>();
    readonly List<string> m_trophies = new List<string>();
    readonly List<string> m_knownBiome = new List<string>();
    readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    string m_startSeed = "";
    string m_deathPoint = "";
    readonly float[] m_colors = new float[6];   // skin and hair
    int m_beard;
    readonly Dictionary<string, float> m_foods = new Dictionary<string, float>();   // food -> seconds left
    readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public Inventory GetInventory() { return m_inventory; }

    public Skills GetSkills() { return m_skills; }

    /// <summary>The starting kit.</summary>
    public void GiveDefaultItems()
    {
        m_inventory.AddItem("Torch", 1);
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    public void Save(ZPackage pkg)
    {
        BinaryWriter writer = pkg.m_writer;
        writer.Write(Version);
        writer.Write(m_maxHealth);
        writer.Write(m_health);
        writer.Write(m_maxStamina);
        writer.Write(m_timeSinceDeath);
        writer.Write(m_guardianPower);
        writer.Write(m_guardianPowerCooldown);
        m_inventory.Save(writer);
        Write(writer, m_knownRecipes);
        Write(writer, m_knownStations, writer.Write);
        Write(writer, m_knownMaterial);
        Write(writer, m_shownTutorials);
        Write(writer, m_uniques);
        Write(writer, m_trophies);
        Write(writer, m_knownBiome);
        Write(writer, m_knownTexts, writer.Write);
        writer.Write(m_startSeed);
        writer.Write(m_deathPoint);
        foreach (float color in m_colors) writer.Write(color);
        writer.Write(m_beard);
        Write(writer, m_foods, writer.Write);
        m_skills.Save(writer);
        Write(writer, m_customData, writer.Write);
    }

    public void Load(ZPackage pkg)
    {
        BinaryReader reader = pkg.m_reader;
        if (reader.ReadInt32() != Version) throw new InvalidDataException("player data of another version");
        m_maxHealth = reader.ReadSingle();
        m_health = reader.ReadSingle();
        m_maxStamina = reader.ReadSingle();
        m_timeSinceDeath = reader.ReadSingle();
        m_guardianPower = reader.ReadString();
        m_guardianPowerCooldown = reader.ReadSingle();
        m_inventory.Load(reader);
        Read(reader, m_knownRecipes);
        Read(reader, m_knownStations, reader.ReadInt32);
        Read(reader, m_knownMaterial);
        Read(reader, m_shownTutorials);
        Read(reader, m_uniques);
        Read(reader, m_trophies);
        Read(reader, m_knownBiome);
        Read(reader, m_knownTexts, reader.ReadString);
        m_startSeed = reader.ReadString();
        m_deathPoint = reader.ReadString();
        for (int i = 0; i < m_colors.Length; i++) m_colors[i] = reader.ReadSingle();
        m_beard = reader.ReadInt32();
        Read(reader, m_foods, reader.ReadSingle);
        m_skills.Load(reader);
        Read(reader, m_customData, reader.ReadString);
    }

    static void Write(BinaryWriter writer, List<string> list)
    {
        writer.Write(list.Count);
        list.ForEach(writer.Write);
    }

    static void Write<T>(BinaryWriter writer, Dictionary<string, T> map, Action<T> value)
    {
        writer.Write(map.Count);
        foreach (KeyValuePair<string, T> entry in map)
        {
            writer.Write(entry.Key);
            value(entry.Value);
        }
    }

    static void Read(BinaryReader reader, List<string> list)
    {
        list.Clear();
        for (int count = reader.ReadInt32(); count > 0; count--) list.Add(reader.ReadString());
    }

    static void Read<T>(BinaryReader reader, Dictionary<string, T> map, Func<T> value)
    {
        map.Clear();
        for (int count = reader.ReadInt32(); count > 0; count--) map[reader.ReadString()] = value();
    }
}

public class Inventory
{
    const int Version = 110;
    const int Width = 8;

    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Adds to the stack of that item, or starts one; false for an item the game does not know.</summary>
    public bool AddItem(string name, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return false;
        // Stacks have no size limit and the grid never fills here. Valheim caps each stack at the
        // item's maximum and fails when no slot is free.
        ItemDrop.ItemData item = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (item == null)
        {
            m_inventory.Add(item = new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = 0 });
        }
        item.m_stack += stack;
        Changed();
        return true;
    }

    /// <summary>Shows the player what the inventory holds now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Changed()
    {
        Console.WriteLine("inventory: " + string.Join(", ", m_inventory.Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
    }

    /// <summary>Per item: an Int32 that readers skip, grid x and y, variant, flags (2 equipped, 4 quality, 8 stack,
    /// 64 prefab hash), the flagged values and a closing byte.</summary>
    internal void Save(BinaryWriter writer)
    {
        writer.Write(Version);
        writer.Write((ushort)m_inventory.Count);
        for (int i = 0; i < m_inventory.Count; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            writer.Write(0);
            writer.Write((byte)(i % Width));
            writer.Write((byte)(i / Width));
            writer.Write((byte)0);
            writer.Write((byte)(4 | 8 | 64 | (item.m_equipped ? 2 : 0)));
            writer.Write((ushort)item.m_quality);
            writer.Write((ushort)item.m_stack);
            writer.Write(ObjectDB.StableHash(item.m_dropPrefab.name));
            writer.Write((byte)0);
        }
    }

    internal void Load(BinaryReader reader)
    {
        if (reader.ReadInt32() != Version) throw new InvalidDataException("inventory of another version");
        m_inventory.Clear();
        for (int count = reader.ReadUInt16(); count > 0; count--)
        {
            reader.ReadBytes(7);
            int flags = reader.ReadByte();
            var item = new ItemDrop.ItemData { m_equipped = (flags & 2) != 0 };
            if ((flags & 4) != 0) item.m_quality = reader.ReadUInt16();
            if ((flags & 8) != 0) item.m_stack = reader.ReadUInt16();
            if ((flags & 64) != 0) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(reader.ReadInt32());
            reader.ReadByte();
            if (item.m_dropPrefab != null) m_inventory.Add(item);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Cooking = 105,
        All = 999,
    }

    class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill)) m_skillData[skillType] = skill = new Skill();
        // The factor goes straight onto the level, capped at 100, and m_accumulator is never
        // raised. Valheim adds experience to the accumulator and raises the level only when that
        // reaches the next threshold.
        skill.m_level = Math.Min(100f, skill.m_level + factor);
        Console.WriteLine(skillType + " " + skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values) skill.m_level -= skill.m_level * factor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSkill(SkillType skillType)
    {
        m_skillData.Remove(skillType);
    }

    internal void Save(BinaryWriter writer)
    {
        writer.Write(2);
        writer.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> entry in m_skillData)
        {
            writer.Write((int)entry.Key);
            writer.Write(entry.Value.m_level);
            writer.Write(entry.Value.m_accumulator);
        }
    }

    internal void Load(BinaryReader reader)
    {
        if (reader.ReadInt32() != 2) throw new InvalidDataException("skills of another version");
        m_skillData.Clear();
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            m_skillData[(SkillType)reader.ReadInt32()] = new Skill { m_level = reader.ReadSingle(), m_accumulator = reader.ReadSingle() };
        }
    }
}

/// <summary>A few item prefabs, each a GameObject with its ItemDrop and the item's name token.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    readonly List<GameObject> m_items = new List<GameObject>();

    void Awake()
    {
        instance = this;
        foreach (string name in new[] { "Wood", "Stone", "Resin", "Torch", "Club", "CookedMeat" })
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            m_items.Add(prefab);
        }
    }

    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }

    public GameObject GetItemPrefab(int hash) { return m_items.Find(item => StableHash(item.name) == hash); }

    /// <summary>The same number for the same name in every run, as saved items need.</summary>
    internal static int StableHash(string text)
    {
        // This does not match Valheim's string.GetStableHashCode, so saved prefab hashes resolve
        // only against this stub. For example, "Hi" gives (5381 × 33 + 72) × 33 + 105 = 5862390,
        // and longer names wrap around through the unchecked overflow.
        return text.Aggregate(5381, (hash, c) => unchecked(hash * 33 + c));
    }
}

/// <summary>English texts of the item tokens; the pack of CSV assets, with a Russian column, is filled with the instance.</summary>
public class Localization
{
    const string Items =
        "Key,English,Russian\n" +
        "item_wood,Wood,Дерево\n" +
        "item_stone,Stone,Камень\n" +
        "item_resin,Resin,Смола\n" +
        "item_torch,Torch,Факел\n" +
        "item_club,Club,Дубина\n" +
        "item_cookedmeat,Cooked boar meat,Жареное мясо кабана\n";

    class LocalizationSettings
    {
        public readonly List<TextAsset> Localizations = new List<TextAsset>();
    }

    static Localization m_instance;
    static LocalizationSettings m_localizationSettings;
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance != null) return m_instance;
            m_localizationSettings = new LocalizationSettings();
            m_localizationSettings.Localizations.Add(new TextAsset(Items));
            return m_instance = new Localization();
        }
    }

    Localization()
    {
        foreach (string[] cells in m_localizationSettings.Localizations[0].text.Split('\n').Skip(1).Select(line => line.Split(',')))
        {
            // Only the English column, cells[1], is kept, whatever language is chosen. The header
            // row is skipped, and the empty line after the final newline has one cell, so it is
            // skipped too.
            if (cells.Length > 1) m_translations[cells[0]] = cells[1];
        }
    }

    public string Localize(string text)
    {
        // Only a whole token is looked up here, after its leading '$' is dropped, and unknown text
        // comes back unchanged. Valheim's Localize replaces each $token inside a longer text.
        return m_translations.TryGetValue(text.TrimStart('$'), out string english) ? english : text;
    }
}
