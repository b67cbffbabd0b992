// Stand-in for the script extender's mod save data (SHCDESE.API), which can't be had here: mods register a
// handler by id; the game's save calls each handler and keeps its bytes, and loading hands them back.
using System;
using System.Collections.Generic;
using SHCDESE.API.Components.SaveData;

namespace SHCDESE.API.Components.SaveData
{
    public class SaveContext
    {
        public SaveContext(bool isSaveFile) { IsSaveFile = isSaveFile; }
        public bool IsSaveFile { get; }
    }

    public class LoadContext
    {
        public LoadContext(bool isSaveFile) { IsSaveFile = isSaveFile; }
        public bool IsSaveFile { get; }
    }
}

namespace SHCDESE.API
{
    public class ModSaveDataAPI
    {
        public static ModSaveDataAPI Instance { get; } = new ModSaveDataAPI();

        private readonly Dictionary<string, Func<SaveContext, byte[]>> _save = new Dictionary<string, Func<SaveContext, byte[]>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Action<byte[], LoadContext>> _load = new Dictionary<string, Action<byte[], LoadContext>>(StringComparer.Ordinal);

        /// <summary>False when the id is taken or a handler is missing.</summary>
        public bool RegisterModDataHandler(string key, Func<SaveContext, byte[]> save, Action<byte[], LoadContext> load, object third)
        {
            if (string.IsNullOrEmpty(key) || save == null || load == null || _save.ContainsKey(key)) return false;
            _save.Add(key, save);
            _load.Add(key, load);
            return true;
        }

        public bool UnregisterModDataHandler(string key)
        {
            _load.Remove(key);
            return _save.Remove(key);
        }

        /// <summary>The game saves: every handler's bytes by id (handlers that return null store nothing).</summary>
        public Dictionary<string, byte[]> SaveAll()
        {
            var slots = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Func<SaveContext, byte[]>> handler in new List<KeyValuePair<string, Func<SaveContext, byte[]>>>(_save))
            {
                byte[] bytes = handler.Value(new SaveContext(true));
                if (bytes != null) slots.Add(handler.Key, bytes);
            }
            return slots;
        }

        /// <summary>The game loads: each registered handler gets its stored bytes.</summary>
        public void LoadAll(IDictionary<string, byte[]> slots)
        {
            foreach (KeyValuePair<string, Action<byte[], LoadContext>> handler in new List<KeyValuePair<string, Action<byte[], LoadContext>>>(_load))
            {
                byte[] bytes;
                if (slots.TryGetValue(handler.Key, out bytes)) handler.Value(bytes, new LoadContext(true));
            }
        }
    }
}
