// Stand-in for Valheim's save files (assembly_valheim): the save folder, file readers and writers, and the
// character profile. A profile file is [Int32 length][data][Int32 hash length][SHA-512 of data]; the data holds
// the name, the first-spawn flag, the worlds visited and, last, 0x01 + [Int32 length] + player data, or 0x00.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

public static class SaveSystem
{
    /// <summary>The game's save folder (-savedir); the host sets it.</summary>
    public static string SaveDataPath = ".";

    /// <summary>One folder for every source, with its trailing separator.</summary>
    public static string GetCharacterFolderPath(FileHelpers.FileSource source)
    {
        // This stub ignores the source, so Legacy also maps to characters_local. Valheim keeps
        // legacy characters in a separate characters folder.
        return Path.Combine(SaveDataPath, "characters_local") + Path.DirectorySeparatorChar;
    }
}

public enum CloudStorageFileGrouping { Profiles }

public static class FileHelpers
{
    public enum FileSource { Local, Legacy }

    /// <summary>The new file takes the place of the old one, which is moved aside to oldFile until that is done.</summary>
    public static void ReplaceOldFile(string path, string newFile, string oldFile, CloudStorageFileGrouping grouping, FileSource source)
    {
        if (File.Exists(oldFile)) File.Delete(oldFile);
        if (File.Exists(path)) File.Move(path, oldFile);
        File.Move(newFile, path);
        File.Delete(oldFile);
    }
}

public class FileReader : IDisposable
{
    public readonly BinaryReader m_binary;

    public FileReader(string path, FileHelpers.FileSource source) { m_binary = new BinaryReader(File.OpenRead(path)); }

    public void Dispose() { m_binary.Dispose(); }
}

/// <summary>Collects what is written and puts it on disk at Finish.</summary>
public class FileWriter
{
    public enum WriterStatus { WriteInProgress, CloseSucceeded, CloseFailed }

    readonly string m_path;
    readonly MemoryStream m_buffer = new MemoryStream();
    public readonly BinaryWriter m_binary;

    public FileWriter(string path, CloudStorageFileGrouping grouping, FileHelpers.FileSource source)
    {
        m_path = path;
        m_binary = new BinaryWriter(m_buffer);
    }

    public WriterStatus Status { get; private set; }

    public void Finish()
    {
        try
        {
            m_binary.Flush();
            File.WriteAllBytes(m_path, m_buffer.ToArray());
            Status = WriterStatus.CloseSucceeded;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Status = WriterStatus.CloseFailed;
        }
    }
}

public class PlayerProfile
{
    public class WorldPlayerData
    {
        public bool m_haveLogoutPoint;
    }

    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    readonly string m_filename;
    string m_playerName = "";
    byte[] m_playerData;
    readonly Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    bool m_createBackupBeforeSaving;   // the stand-in keeps no copies of its own either way

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public string GetName() { return m_playerName; }
    public void SetName(string name) { m_playerName = name; }
    public string GetFilename() { return m_filename; }
    public string GetPath() { return SaveSystem.GetCharacterFolderPath(m_fileSource) + m_filename + ".fch"; }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>This world's entry, made on first use.</summary>
    internal WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out WorldPlayerData world)) m_worldData[worldUID] = world = new WorldPlayerData();
        return world;
    }

    /// <summary>Forgets where the character logged out in this world: it starts at its bed or the start.</summary>
    public void ClearLoguoutPoint()
    {
        if (m_worldData.TryGetValue(ZNet.instance.GetWorldUID(), out WorldPlayerData world)) world.m_haveLogoutPoint = false;
    }

    /// <summary>False for a missing file, a bad hash or data that does not parse to its end.</summary>
    public bool Load()
    {
        try
        {
            byte[] data;
            using (var reader = new FileReader(GetPath(), m_fileSource))
            {
                data = reader.m_binary.ReadBytes(reader.m_binary.ReadInt32());
                byte[] hash = reader.m_binary.ReadBytes(reader.m_binary.ReadInt32());
                using (SHA512 sha = SHA512.Create())
                {
                    if (!hash.SequenceEqual(sha.ComputeHash(data))) return false;
                }
            }
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                string name = reader.ReadString();
                bool firstSpawn = reader.ReadBoolean();
                var worlds = new Dictionary<long, WorldPlayerData>();
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    worlds[reader.ReadInt64()] = new WorldPlayerData { m_haveLogoutPoint = reader.ReadBoolean() };
                }
                byte[] playerData = reader.ReadBoolean() ? reader.ReadBytes(reader.ReadInt32()) : null;
                if (reader.BaseStream.Position != data.Length) return false;
                m_playerName = name;
                m_firstSpawn = firstSpawn;
                m_worldData.Clear();
                foreach (var world in worlds) m_worldData.Add(world.Key, world.Value);
                m_playerData = playerData;
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        var data = new MemoryStream();
        using (var writer = new BinaryWriter(data))
        {
            writer.Write(m_playerName);
            writer.Write(m_firstSpawn);
            writer.Write(m_worldData.Count);
            foreach (var world in m_worldData)
            {
                writer.Write(world.Key);
                writer.Write(world.Value.m_haveLogoutPoint);
            }
            writer.Write(m_playerData != null);
            if (m_playerData != null)
            {
                writer.Write(m_playerData.Length);
                writer.Write(m_playerData);
            }
        }
        byte[] bytes = data.ToArray();
        byte[] hash;
        using (SHA512 sha = SHA512.Create()) hash = sha.ComputeHash(bytes);
        string path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var file = new FileWriter(path + ".new", CloudStorageFileGrouping.Profiles, m_fileSource);
        file.m_binary.Write(bytes.Length);
        file.m_binary.Write(bytes);
        file.m_binary.Write(hash.Length);
        file.m_binary.Write(hash);
        file.Finish();
        if (file.Status != FileWriter.WriterStatus.CloseSucceeded) return false;
        FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old", CloudStorageFileGrouping.Profiles, m_fileSource);
        return true;
    }
}
