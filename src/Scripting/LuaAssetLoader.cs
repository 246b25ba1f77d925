using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Loads one kind of authored definition: every <c>Folder/**/id.json</c>, with its Lua module
    /// from <c>id.lua</c> beside it. The id is the file name. A file that fails is reported and
    /// left out; the rest still load.
    /// </summary>
    public abstract class LuaAssetLoader<TJson, TDef> where TJson : AssetJson where TDef : class
    {
        readonly Dictionary<string, TDef> byId = new Dictionary<string, TDef>(StringComparer.OrdinalIgnoreCase);
        readonly List<TDef> all = new List<TDef>();

        protected LuaAssetLoader(ContentDatabase db) { Db = db; }

        protected ContentDatabase Db { get; }
        protected abstract string Folder { get; }
        /// <summary>Whether a definition of this kind needs its script.</summary>
        protected virtual bool RequireLua => false;
        protected virtual bool WarnWhenEmpty => true;
        /// <summary>The definition from its JSON; <paramref name="module"/> is null without Lua.
        /// Throws (InvalidDataException) to refuse the file.</summary>
        protected abstract TDef Build(TJson json, Table module);

        public int Count => all.Count;
        /// <summary>The definitions in load order (ordinal by path).</summary>
        public IEnumerable<TDef> All => all;
        public TDef Get(string id) => id != null && byId.TryGetValue(id, out var def) ? def : null;

        internal void LoadAll()
        {
            var files = Db.Source.List(Folder, ".json", true).ToList();
            if (files.Count == 0 && WarnWhenEmpty) Db.Report.Warning(Folder, "No " + Folder + "/*.json files");
            foreach (var path in files)
            {
                string id = Path.GetFileNameWithoutExtension(path);
                string script = path.Substring(0, path.Length - ".json".Length) + ".lua";
                try
                {
                    var json = JsonConvert.DeserializeObject<TJson>(Db.Source.ReadText(path))
                        ?? throw new InvalidDataException("it is empty");
                    json.id = id;
                    json.path = path;
                    Table module = null;
                    if (!Db.Source.Exists(script))
                    {
                        if (RequireLua) throw new InvalidDataException("its script " + script + " is missing");
                    }
                    else if (Db.RunsLua)
                    {
                        module = Db.Lua.LoadModule(script, out string error);
                        if (module == null) throw new InvalidDataException(script + ": " + error);
                    }
                    var def = Build(json, module);
                    if (byId.TryGetValue(id, out var earlier))
                    {
                        Db.Report.Warning(path, Folder + " '" + id + "' defined twice; " + path + " wins");
                        all.Remove(earlier);
                    }
                    byId[id] = def;
                    all.Add(def);
                }
                catch (Exception e) { Db.Report.Error(path, "Bad " + path + ": " + e.Message); }
            }
        }
    }
}
