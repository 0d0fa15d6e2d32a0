// Stand-in for the Everest mod loader: it registers modules, gives them their settings, session
// and save data objects, makes the custom entities of a room, raises the level events, and keeps
// each module's save data as YAML in a file per save slot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public abstract void Load();
        public abstract void Unload();

        string SaveDataPath(int index) => Path.Combine(Everest.SavePath, $"{index}-{GetType().FullName}.yaml");

        public byte[] SerializeSaveData(int index) => Encoding.UTF8.GetBytes(new Serializer().Serialize(_SaveData));

        public void WriteSaveData(int index, byte[] data)
        {
            Directory.CreateDirectory(Everest.SavePath);
            File.WriteAllBytes(SaveDataPath(index), data);
        }

        /// <summary>Reads back what WriteSaveData wrote for the slot, or starts new save data.</summary>
        public void LoadSaveData(int index)
        {
            if (SaveDataType != null)
                _SaveData = (EverestModuleSaveData)(File.Exists(SaveDataPath(index))
                    ? new Deserializer().Deserialize(File.ReadAllText(SaveDataPath(index)), SaveDataType)
                    : Activator.CreateInstance(SaveDataType));
        }
    }

    public class EverestModuleSettings;

    public class EverestModuleSession;

    public class EverestModuleSaveData;

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();
        public static string SavePath = "Saves";
        internal static readonly Dictionary<string, Func<EntityData, Vector2, Entity>> EntityLoaders = new();

        /// <summary>Creates the module's settings, learns its custom entities, then loads it.</summary>
        public static void Register(EverestModule module)
        {
            Modules.Add(module);
            if (module.SettingsType != null)
                module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            foreach (Type type in module.GetType().Assembly.GetTypes())
                foreach (Entities.CustomEntityAttribute attribute in type.GetCustomAttributes<Entities.CustomEntityAttribute>())
                    foreach (string id in attribute.IDs)
                        EntityLoaders[id] = (data, offset) => (Entity)Activator.CreateInstance(type, data, offset);
            module.Load();
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }

        public static class Events
        {
            public static class Level
            {
                public delegate void LoadLevelHandler(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader);
                public delegate void CreatePauseMenuButtonsHandler(global::Celeste.Level level, TextMenu menu, bool minimal);

                public static event LoadLevelHandler OnLoadLevel;
                public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;

                internal static void LoadLevel(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader) =>
                    OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);

                internal static void CreatePauseMenuButtons(global::Celeste.Level level, TextMenu menu, bool minimal) =>
                    OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);
            }
        }
    }

    public enum LogLevel { Verbose, Info }

    /// <summary>Prints to the console; Log(tag, message) is at the verbose level, shown once the tag's level allows it.</summary>
    public static class Logger
    {
        static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(string tag, string message)
        {
            if (levels.GetValueOrDefault(tag, LogLevel.Info) <= LogLevel.Verbose)
                Console.WriteLine($"[{tag}] {message}");
        }
    }

    public static class Extensions
    {
        public static string GetSID(this AreaKey area) => area.SID;

        /// <summary>Appends a state to the machine and returns its index.</summary>
        public static int AddState<T>(this StateMachine machine, string name, Func<T, int> onUpdate, Func<T, IEnumerator> coroutine = null,
            Action<T> begin = null, Action<T> end = null) where T : Entity
        {
            int index = machine.updates.Length;
            Array.Resize(ref machine.updates, index + 1);
            Array.Resize(ref machine.coroutines, index + 1);
            Array.Resize(ref machine.begins, index + 1);
            Array.Resize(ref machine.ends, index + 1);
            T entity = (T)machine.Entity;
            machine.SetCallbacks(index, () => onUpdate(entity), coroutine == null ? null : () => coroutine(entity),
                begin == null ? null : () => begin(entity), end == null ? null : () => end(entity));
            return index;
        }
    }
}

namespace Celeste.Mod.Entities
{
    /// <summary>Names the entities of a room's data that Everest makes with this class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute(params string[] ids) : Attribute
    {
        public string[] IDs = ids;
    }
}
