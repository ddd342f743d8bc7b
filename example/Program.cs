// The calling program's part: loads a recipe, registers the aligners, aligns the points of each
// align and prints one line per result.
// Usage: dotnet run --project example -- <recipe.json> <points.txt>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VisionAligner;
using VisionCommon;

VisionRecipeManager.Load(args[0]);
AlignerFactory.Register();

// One line a point pair: AlignName measuredX measuredY referenceX referenceY
var lines = File.ReadLines(args[1])
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .Where(fields => fields.Length == 5);

foreach (var align in lines.GroupBy(fields => fields[0]))
{
    AlignInfo info = VisionRecipeManager.GetAlignInfos().FirstOrDefault(i => i.AlignName == align.Key);
    Aligner aligner = info == null ? null : AlignAgentManager.GetAlignAgent(info);
    if (aligner == null)
    {
        Console.WriteLine($"{align.Key}: not an align of the recipe");
        continue;
    }

    double Value(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    List<DoublePoint> measured = align.Select(f => new DoublePoint(Value(f[1]), Value(f[2]))).ToList();
    List<DoublePoint> reference = align.Select(f => new DoublePoint(Value(f[3]), Value(f[4]))).ToList();

    AlignResult result = aligner.Align(measured, reference, 1);
    if (result == null)
    {
        Console.WriteLine($"{align.Key}: the align failed, see the log");
        continue;
    }

    result.AlignName = info.AlignName;
    AlignResultItem item = AlignResultItemManager.GetAlignResultItem(info.ToSubSysInfo(), result);
    Console.WriteLine(FormattableString.Invariant(
        $"{item.AlignName} {item.AlignAlgorithm} count {item.AlignCnt} Dx {item.Dx:F4} Dy {item.Dy:F4} Dt {item.Dt:F4} {item.AlignStatus}"));
}
