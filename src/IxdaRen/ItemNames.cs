using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IxdaRen
{
    // Russian item names, so an item snapshot is legible. Read out of the game's own
    // localization assets, which the game keeps in memory regardless of the language selected.
    internal static class ItemNames
    {
        static readonly Dictionary<string, string> Russian = new Dictionary<string, string>();

        public static void Load()
        {
            try
            {
                foreach (TextAsset asset in Assets())
                {
                    ReadColumn(asset, "Russian", Russian);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Персонажи: русская локализация не прочитана: " + ex.Message);
            }
            Plugin.Log.LogInfo("Персонажи: строк русской локализации " + Russian.Count + ".");
        }

        public static string Of(string prefab)
        {
            string token = ObjectDB.instance.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab;
            string key = token.TrimStart('$');
            if (Russian.TryGetValue(key, out string russian) && russian != "")
            {
                return russian;
            }
            return Localization.instance == null ? prefab : Localization.instance.Localize(token);
        }

        // The game's own token for the prefab.
        public static string Token(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "";
        }

        static IEnumerable<TextAsset> Assets()
        {
            _ = Localization.instance;   // the pack is filled when the instance is created
            object settings = AccessTools.Field(typeof(Localization), "m_localizationSettings")?.GetValue(null);
            if (settings == null)
            {
                yield break;
            }
            Traverse traverse = Traverse.Create(settings);
            object value = traverse.Field("Localizations").GetValue() ??
                traverse.Property("Localizations").GetValue();
            if (!(value is IEnumerable items))
            {
                yield break;
            }
            foreach (object item in items)
            {
                if (item is TextAsset asset && asset != null)
                {
                    yield return asset;
                }
            }
        }

        // A row's term is its first cell; the target is that language's cell, or the second
        // cell where the language's cell is empty.
        static void ReadColumn(TextAsset asset, string language, Dictionary<string, string> into)
        {
            List<List<string>> rows = SplitCsv(asset.text);
            if (rows.Count == 0)
            {
                return;
            }
            int column = rows[0].FindIndex(h => StripQuotes(h).Trim() == language);
            if (column < 0)
            {
                return;
            }
            foreach (List<string> row in rows.Skip(1))
            {
                if (row.Count == 0 || row[0].Length == 0 || row[0].StartsWith("//"))
                {
                    continue;
                }
                string text = row.Count > column ? row[column].Trim() : "";
                if (text.Length == 0 && row.Count > 1)
                {
                    text = row[1].Trim();
                }
                into[row[0]] = text;
            }
        }

        static string StripQuotes(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        // Cells may hold commas, doubled quotes and, inside quotes, line breaks.
        static List<List<string>> SplitCsv(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (c == ',' && !quoted)
                {
                    row.Add(cell.ToString());
                    cell.Length = 0;
                }
                else if (c == '\n' && !quoted)
                {
                    row.Add(cell.ToString().TrimEnd('\r'));
                    cell.Length = 0;
                    rows.Add(row);
                    row = new List<string>();
                }
                else
                {
                    cell.Append(c);
                }
            }
            if (cell.Length > 0 || row.Count > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
