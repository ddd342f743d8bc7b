// Stand-in for the recipe store of the maker's VisionCommon assembly, which can't be had here: it
// serves the recipe that Load read from a JSON file and publishes each load as a recipe update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VisionCommon
{
    public record SubSysInfo(string Name);

    public record AlignInfo(string SubSysName, string AlignName)
    {
        public SubSysInfo ToSubSysInfo() => new SubSysInfo(SubSysName);
    }

    public class AlignRecipe
    {
        public AlignProcParams ProcParams { get; set; } = new AlignProcParams();
        public AlignTgtDist AlignTgtDist { get; set; } = new AlignTgtDist();
        public AlignLimit AlignLimit { get; set; } = new AlignLimit();
        public AlignRetry AlignRetry { get; set; } = new AlignRetry();
        public AlignThetaOrigin AlignThetaOrigin { get; set; } = new AlignThetaOrigin();
    }

    public class AlignProcParams
    {
        public eAlignAxis AlignAxis { get; set; }
        public eAlignAlgorithm AlignAlgorithm { get; set; }
        public eAlignMode AlignMode { get; set; }
    }

    public class AlignTgtDist
    {
        public bool Enabled { get; set; }
        public double DistX { get; set; }
        public double DistY { get; set; }
        public double DistT { get; set; }
    }

    public class AlignLimit
    {
        public bool Enabled { get; set; }
        public double LimitX { get; set; }
        public double LimitY { get; set; }
        public double LimitT { get; set; }
    }

    public class AlignRetry
    {
        public bool Enabled { get; set; }
        public double RangeX { get; set; }
        public double RangeY { get; set; }
        public double RangeT { get; set; }
        public int RetryCnt { get; set; }
    }

    public class AlignThetaOrigin
    {
        public DoublePoint Offset { get; set; } = new DoublePoint(0, 0);
    }

    public class CalRecipe
    {
        public StaticPoint ThetaOrigin { get; set; }
    }

    /// <summary>
    /// The recipe file: each subsystem's CalRecipe by name, and each align's AlignInfo with its AlignRecipe.
    /// </summary>
    public class RecipeFile
    {
        public Dictionary<string, CalRecipe> CalRecipes { get; set; } = new Dictionary<string, CalRecipe>();
        public List<RecipeAlign> Aligns { get; set; } = new List<RecipeAlign>();
    }

    public class RecipeAlign
    {
        public AlignInfo Info { get; set; }
        public AlignRecipe Recipe { get; set; } = new AlignRecipe();
    }

    public static class VisionRecipeManager
    {
        private static readonly JsonSerializerOptions _Options =
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        private static RecipeFile _Recipe = new RecipeFile();

        public static void Load(string path)
        {
            _Recipe = JsonSerializer.Deserialize<RecipeFile>(File.ReadAllText(path), _Options);
            VisionEventId.RecipeUpdate.OnNext(Unit.Default);
        }

        public static List<AlignInfo> GetAlignInfos()
        {
            return _Recipe.Aligns.Select(a => a.Info).ToList();
        }

        public static List<AlignInfo> GetAlignInfos(SubSysInfo subSysInfo)
        {
            return GetAlignInfos().Where(info => info.ToSubSysInfo() == subSysInfo).ToList();
        }

        public static AlignRecipe GetAlignRecipe(AlignInfo alignInfo)
        {
            return _Recipe.Aligns.First(a => a.Info == alignInfo).Recipe;
        }

        public static CalRecipe GetCalRecipe(SubSysInfo subSysInfo)
        {
            return _Recipe.CalRecipes[subSysInfo.Name];
        }
    }

    public static class VisionEventId
    {
        internal static readonly Subject<Unit> RecipeUpdate = new Subject<Unit>();

        public static IObservable<Unit> GetRecipeUpdateObservable() => RecipeUpdate;
    }
}
