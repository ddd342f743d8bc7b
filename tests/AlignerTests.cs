/*
 * Tests of the align agents, run against the recipe store: each test builds a RecipeFile in
 * memory, writes it to a temporary JSON file, loads it and usually calls AlignerFactory.Register,
 * then fetches the agent of one align by name. The point tests place Marks with Place, using a
 * known rotation about the align's theta origin and a known shift, and expect the returned delta
 * to give back those numbers to six decimals. VisionRecipeManager keeps a single static recipe
 * that every test replaces, so the tests must not run in parallel. eAutoBot stands in for a
 * machine-specific mode and counts its calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using VisionAligner;
using VisionCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionAligner.Tests
{
    /// <summary>
    /// The machine-specific align mode that AlignerFactory looks up by the enum's name in the
    /// assembly that called Register.
    /// </summary>
    public class eAutoBot : AlignModeStage
    {
        /// <summary>
        /// Static and never reset, so a test reads it first and then checks the increase, not an
        /// absolute value.
        /// </summary>
        public static int Calls;

        public eAutoBot(AlignInfo alignInfo) : base(alignInfo)
        {
        }

        /// <summary>
        /// Delegates to the stage calculation, so BotAlign is expected to give the same delta as a
        /// plain stage align with the same theta origin.
        /// </summary>
        protected override AlignDelta CalculateT(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            ++Calls;
            return base.CalculateT(meaPoints, refPoints, flipY);
        }
    }

    public class AlignerTests
    {
        /// <summary>
        /// Stage's ThetaOrigin (100, 50) plus StageAlign's offset (2, -1). Only StageAlign has that
        /// offset; the other Stage aligns rotate about (100, 50).
        /// </summary>
        private static readonly DoublePoint StageOrigin = new DoublePoint(102, 49);
        private static readonly DoublePoint HeadOrigin = new DoublePoint(-20, 30);
        /// <summary>
        /// Four points that are not on one line, so a multi-point align can fix a rotation as well
        /// as a shift.
        /// </summary>
        private static readonly List<DoublePoint> Marks = new List<DoublePoint>
        {
            new DoublePoint(10, 5), new DoublePoint(60, 8), new DoublePoint(55, 40), new DoublePoint(12, 38),
        };

        private static AlignInfo Info(string alignName)
        {
            // Single throws when the name is missing or appears twice, so a misspelt align name
            // fails the test at once.
            return VisionRecipeManager.GetAlignInfos().Single(info => info.AlignName == alignName);
        }

        private static Aligner Agent(string alignName)
        {
            return AlignAgentManager.GetAlignAgent(Info(alignName));
        }

        /// <summary>
        /// Corrects X, Y and T by default, so each test narrows AlignAxis itself when it needs to.
        /// </summary>
        private static RecipeAlign Align(string subSys, string name, eAlignMode mode, eAlignAlgorithm algorithm = eAlignAlgorithm.eICP)
        {
            // AlignInfo is a record, so two instances with the same names are equal; RemoveAll
            // below and the store's lookups rely on this.
            var align = new RecipeAlign { Info = new AlignInfo(subSys, name) };
            align.Recipe.ProcParams = new AlignProcParams { AlignAxis = eAlignAxis.XY | eAlignAxis.T, AlignAlgorithm = algorithm, AlignMode = mode };
            return align;
        }

        /// <summary>
        /// Stage's theta origin is (100, 50) plus StageAlign's offset (2, -1); Head's is (-20, 30).
        /// </summary>
        private static RecipeFile Recipe()
        {
            var recipe = new RecipeFile();
            recipe.CalRecipes["Stage"] = new CalRecipe { ThetaOrigin = new StaticPoint(100, 50) };
            recipe.CalRecipes["Head"] = new CalRecipe { ThetaOrigin = new StaticPoint(-20, 30) };
            recipe.Aligns.Add(Align("Stage", "StageAlign", eAlignMode.eStage));
            // Aligns[0] is StageAlign; tests change its recipe later through the same index.
            recipe.Aligns[0].Recipe.AlignThetaOrigin.Offset = new DoublePoint(2, -1);
            recipe.Aligns.Add(Align("Stage", "IcpAlign", eAlignMode.eStage, eAlignAlgorithm.eICP_2));
            recipe.Aligns.Add(Align("Stage", "BotAlign", eAlignMode.eAutoBot));
            recipe.Aligns.Add(Align("Stage", "MigAlign", eAlignMode.eMIGCM));
            recipe.Aligns.Add(Align("Head", "HeadAlign", eAlignMode.eHead));
            return recipe;
        }

        private static void Load(RecipeFile recipe)
        {
            string path = Path.GetTempFileName();
            // The serializer here has no string enum converter, so enums are written as numbers;
            // JsonStringEnumConverter in the loader accepts numbers by default.
            File.WriteAllText(path, JsonSerializer.Serialize(recipe));
            VisionRecipeManager.Load(path);
            // Load has already read the whole file, and published the recipe update, before the
            // file is deleted.
            File.Delete(path);
        }

        private static void Register(RecipeFile recipe)
        {
            Load(recipe);
            // Registers after Load, so the factory builds agents from the recipe this test just
            // loaded.
            AlignerFactory.Register();
        }

        /// <summary>
        /// Turns the points counter-clockwise by degree about the origin, then shifts them by (dx, dy).
        /// </summary>
        private static List<DoublePoint> Place(List<DoublePoint> points, double degree, double dx, double dy, DoublePoint origin)
        {
            // The same counter-clockwise formula as MathUtil.Rotate. For example, Marks[1] (60, 8)
            // turned 1° about StageOrigin gives about (60.7220, 7.2732), and shifted by (0.3,
            // -0.2) gives about (61.0220, 7.0732).
            double rad = degree * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
            return points.Select(p => new DoublePoint(
                origin.X + cos * (p.X - origin.X) - sin * (p.Y - origin.Y) + dx,
                origin.Y + sin * (p.X - origin.X) + cos * (p.Y - origin.Y) + dy)).ToList();
        }

        /// <summary>
        /// glibc's malloc totals; InUse (uordblks) is what malloc has handed out and not had back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MallocInfo
        {
            /// <summary>
            /// Sequential layout maps fields by position, so their order must follow glibc's struct
            /// mallinfo2; nuint has the width of size_t.
            /// </summary>
            public nuint Arena, Ordblks, Smblks, Hblks, Hblkhd, Usmblks, Fsmblks, InUse, Fordblks, Keepcost;
        }

        /// <summary>
        /// Where libc.so.6 cannot be loaded, the first call throws, so the test that uses this
        /// needs glibc on Linux.
        /// </summary>
        [DllImport("libc.so.6")]
        private static extern MallocInfo mallinfo2();

        private static void AssertDelta(AlignResult result, double x, double y, double degree)
        {
            // The precision argument rounds both values to six decimal places before comparing
            // them.
            Assert.Equal(x, result.Delta.X, 6);
            Assert.Equal(y, result.Delta.Y, 6);
            Assert.Equal(degree, result.Delta.T.Degree, 6);
        }

        [Fact]
        public void Register_BuildsOneAgentPerAlignOfTheRecipe()
        {
            Register(Recipe());

            var agents = VisionRecipeManager.GetAlignInfos().Select(AlignAgentManager.GetAlignAgent).ToList();
            // Five aligns in the recipe are expected to give five agents, none null and no two the
            // same.
            Assert.Equal(5, agents.Count);
            Assert.All(agents, Assert.NotNull);
            Assert.Equal(5, agents.Distinct().Count());
            // An AlignInfo that is not in the recipe is expected to give null, not an exception.
            Assert.Null(AlignAgentManager.GetAlignAgent(new AlignInfo("Stage", "Unknown")));
        }

        [Fact]
        public void RecipeUpdate_DeletesGoneAgents_CreatesNewOnes_KeepsTheRest()
        {
            Register(Recipe());
            Aligner stageAgent = Agent("StageAlign");
            AlignInfo headInfo = Info("HeadAlign");

            RecipeFile recipe = Recipe();
            // Record equality lets a freshly read AlignInfo match the one held in the new recipe.
            recipe.Aligns.RemoveAll(align => align.Info == headInfo);
            recipe.Aligns.Add(Align("Head", "NewAlign", eAlignMode.eHead));
            // Only Load is called, without Register, so the agents are expected to follow the
            // recipe update that Load publishes.
            Load(recipe);

            Assert.Null(AlignAgentManager.GetAlignAgent(headInfo));
            Assert.NotNull(Agent("NewAlign"));
            // An align that is still in the recipe is expected to keep the very same agent object.
            Assert.Same(stageAgent, Agent("StageAlign"));
        }

        [Fact]
        public void StageMultiPoint_GivesRotationAndTranslationOntoReference()
        {
            Register(Recipe());
            // The rotation is about the align's own theta origin, so the shift (0.3, -0.2) comes
            // back unchanged as the delta's X and Y. About any other point, the rotation would add
            // a translation of its own.
            List<DoublePoint> refPoints = Place(Marks, 1.5, 0.3, -0.2, StageOrigin);

            AlignResult result = Agent("StageAlign").Align(Marks, refPoints, 1);

            AssertDelta(result, 0.3, -0.2, 1.5);
            Assert.Equal(AlignStatus.OK, result.Status);
            Assert.Equal(1, result.AlignCnt);
            Assert.Equal(eAlignAlgorithm.eICP, result.AlignAlgorithm);

            // Each align frees the native point lists it builds; kept, 200 aligns would hold some 140 KB.
            nuint inUse = mallinfo2().InUse;
            for (int i = 0; i < 200; ++i)
                Agent("StageAlign").Align(Marks, refPoints, 1);
            // If InUse fell, the unsigned subtraction wraps around and the cast to long makes it
            // negative, so a shrink passes as well.
            Assert.True((long)(mallinfo2().InUse - inUse) < 32_000);
        }

        [Fact]
        public void StageMultiPointIcp_FindsRotationWithPointsInAnotherOrder()
        {
            Register(Recipe());
            // IcpAlign has no offset, so it turns about Stage's (100, 50). Reversing the list
            // leaves the pairs out of order; eICP_2 is expected to find the 1.5° anyway.
            List<DoublePoint> refPoints = Place(Marks, 1.5, 0.3, -0.2, new DoublePoint(100, 50));
            refPoints.Reverse();

            AlignResult result = Agent("IcpAlign").Align(Marks, refPoints, 1);

            AssertDelta(result, 0.3, -0.2, 1.5);
        }

        [Fact]
        public void HeadMultiPoint_MovesReferenceOntoMeasured()
        {
            Register(Recipe());
            // For Head the measured points are the placed ones, and the delta is expected to move
            // the reference onto them, the opposite direction to stage.
            List<DoublePoint> meaPoints = Place(Marks, -2, 0.4, 0.1, HeadOrigin);

            AssertDelta(Agent("HeadAlign").Align(meaPoints, Marks, 1), 0.4, 0.1, -2);
        }

        [Fact]
        public void SinglePoint_StageKeepsGivenTheta_HeadNegatesIt()
        {
            Register(Recipe());
            DoublePoint mark = Marks[1];
            Angle theta = Angle.CreateWithDegree(1);

            // One pair cannot fix a rotation, so theta is passed in. stageRef is about (61.0220,
            // 7.0732) and the expected T is the given 1°.
            DoublePoint stageRef = Place(new List<DoublePoint> { mark }, 1, 0.3, -0.2, StageOrigin)[0];
            AssertDelta(Agent("StageAlign").Align(mark, stageRef, theta, 1), 0.3, -0.2, 1);

            DoublePoint headMea = Place(new List<DoublePoint> { mark }, -1, 0.4, 0.1, HeadOrigin)[0];
            // The head mark was placed at -1° and the result is -1°, although theta was passed as
            // +1°.
            AssertDelta(Agent("HeadAlign").Align(headMea, mark, theta, 1), 0.4, 0.1, -1);
        }

        [Fact]
        public void AlignRules_AxisMask_TargetDistance_Limit_Retry_Clear()
        {
            List<DoublePoint> refPoints = Place(Marks, 1.5, 0.3, -0.2, StageOrigin);
            RecipeFile recipe = Recipe();
            AlignRecipe stage = recipe.Aligns[0].Recipe;

            // With Y masked out, only Y is expected to come back as 0; X and T keep 0.3 and 1.5°.
            stage.ProcParams.AlignAxis = eAlignAxis.X | eAlignAxis.T;
            Register(recipe);
            AssertDelta(Agent("StageAlign").Align(Marks, refPoints, 1), 0.3, 0, 1.5);

            // DistT takes the whole rotation, so XY is the plain centroid shift less DistX and DistY.
            stage.ProcParams.AlignAxis = eAlignAxis.XY | eAlignAxis.T;
            stage.AlignTgtDist = new AlignTgtDist { Enabled = true, DistX = 0.1, DistY = 0.05, DistT = 1.5 };
            Register(recipe);
            AssertDelta(Agent("StageAlign").Align(Marks, refPoints, 1),
                refPoints.Average(p => p.X) - Marks.Average(p => p.X) - 0.1,
                refPoints.Average(p => p.Y) - Marks.Average(p => p.Y) - 0.05, 0);

            // Each rule is switched off before the next is tried, so each step checks one rule on
            // the same recipe object.
            stage.AlignTgtDist.Enabled = false;
            // X's 0.3 exceeds LimitX 0.25, while Y's 0.2 and T's 1.5° are within their limits.
            stage.AlignLimit = new AlignLimit { Enabled = true, LimitX = 0.25, LimitY = 1, LimitT = 2 };
            Register(recipe);
            Assert.Equal(AlignStatus.LimitNg, Agent("StageAlign").Align(Marks, refPoints, 1).Status);

            stage.AlignLimit.Enabled = false;
            // Y's 0.2 is outside RangeY 0.1, so each align asks for a retry. With RetryCnt 2 the
            // third gives RetryError, and the count runs 1, 2, 3.
            stage.AlignRetry = new AlignRetry { Enabled = true, RangeX = 1, RangeY = 0.1, RangeT = 2, RetryCnt = 2 };
            Register(recipe);
            Aligner agent = Agent("StageAlign");
            var results = Enumerable.Range(0, 3).Select(_ => agent.Align(Marks, refPoints, 1)).ToList();
            Assert.Equal(new[] { AlignStatus.Retry, AlignStatus.Retry, AlignStatus.RetryError }, results.Select(r => r.Status));
            Assert.Equal(new[] { 1, 2, 3 }, results.Select(r => r.AlignCnt));

            // Clear is expected to restart the count, so the next align is Retry with count 1.
            agent.Clear();
            AlignResult afterClear = agent.Align(Marks, refPoints, 1);
            Assert.Equal((AlignStatus.Retry, 1), (afterClear.Status, afterClear.AlignCnt));
        }

        [Fact]
        public void Update_RebuildsAgentsModeFromTheLoadedRecipe()
        {
            Register(Recipe());
            List<DoublePoint> refPoints = Place(Marks, 1.5, 0.3, -0.2, StageOrigin);
            Aligner agent = Agent("StageAlign");

            RecipeFile changed = Recipe();
            changed.Aligns[0].Recipe.ProcParams.AlignAxis = eAlignAxis.T;
            // The AlignInfo is unchanged, so the reload alone is expected to leave the agent's
            // mode as it was, still correcting all three axes.
            Load(changed);
            AssertDelta(agent.Align(Marks, refPoints, 1), 0.3, -0.2, 1.5);

            // Update is expected to rebuild the mode from the loaded recipe in the same agent
            // object, leaving only T.
            AlignerFactory.Update(new SubSysInfo("Stage"));
            Assert.Same(agent, Agent("StageAlign"));
            AssertDelta(agent.Align(Marks, refPoints, 1), 0, 0, 1.5);
        }

        [Fact]
        public void MachineAlignMode_ComesFromTheCallingAssembly_MissingOneGivesNullResult()
        {
            Register(Recipe());
            List<DoublePoint> refPoints = Place(Marks, 1.5, 0.3, -0.2, new DoublePoint(100, 50));
            int calls = eAutoBot.Calls;

            AssertDelta(Agent("BotAlign").Align(Marks, refPoints, 1), 0.3, -0.2, 1.5);
            Assert.Equal(calls + 1, eAutoBot.Calls);

            // No class named eMIGCM exists in the assembly that called Register, so this align is
            // expected to give null.
            Assert.Null(Agent("MigAlign").Align(Marks, refPoints, 1));
        }

        [Fact]
        public void AlignCountChecker_RestartsOnOk_ContinuesAfterThetaUndetermined_TgtMatchFailReportsThenRestarts()
        {
            var checker = new AlignCountChecker(new AlignRecipe());
            AlignStatus[] statuses =
            {
                AlignStatus.OK, AlignStatus.ThetaUndetermined, AlignStatus.Retry, AlignStatus.OK,
                AlignStatus.OK, AlignStatus.Retry, AlignStatus.TgtMatchFail, AlignStatus.Retry,
            };

            // Each call counts one more than the one before, except that the call after OK or
            // after TgtMatchFail starts again at 1. Traced: OK 1, then ThetaUndetermined 1, Retry
            // 2, OK 3, OK 1, Retry 2, TgtMatchFail 3, Retry 1. ThetaUndetermined does not restart
            // the count.
            Assert.Equal(new[] { 1, 1, 2, 3, 1, 2, 3, 1 }, statuses.Select(checker.GetCurrentAlignCount));
        }

        [Fact]
        public void IsAlignStatusNG_OnlyTheNgStatuses()
        {
            Register(Recipe());

            // Where keeps the order of GetValues, which is ascending by value, so the expected
            // list follows the declaration order. RetryError is not among the NG statuses.
            Assert.Equal(
                new[] { AlignStatus.LimitNg, AlignStatus.RetryNg, AlignStatus.TgtMatchFail, AlignStatus.EdgeNotFound },
                Enum.GetValues<AlignStatus>().Where(Agent("StageAlign").IsAlignStatusNG));
        }

        [Fact]
        public void MixFixtureMobile_AddsBothCorrections()
        {
            AlignDelta mixed = AlignMixer.MixFixtureMobile(
                new AlignDelta(new StaticPoint(0.5, -0.25), Angle.CreateWithDegree(1)),
                new AlignDelta(new StaticPoint(0.25, 0.5), Angle.CreateWithDegree(-0.5)));

            // 0.5 + 0.25 and -0.25 + 0.5 are exact in binary, so the translation is compared
            // exactly. The angle goes through radians, 1° + (-0.5°) = 0.5°, so it is compared to
            // nine digits.
            Assert.Equal((0.75, 0.25), (mixed.X, mixed.Y));
            Assert.Equal(0.5, mixed.T.Degree, 9);
        }

        [Fact]
        public void GetAlignResultItem_FillsTheDisplayRow()
        {
            var result = new AlignResult(3, AlignStatus.LimitNg,
                new AlignDelta(new StaticPoint(0.5, -0.25), Angle.CreateWithDegree(1.5)), eAlignAlgorithm.eICP_2)
            { AlignName = "StageAlign" };

            AlignResultItem item = AlignResultItemManager.GetAlignResultItem(new SubSysInfo("Stage"), result);

            // The algorithm and the status are expected as their enum names, and the count as the
            // result's 3.
            Assert.Equal(("StageAlign", "eICP_2", 3, "LimitNg"), (item.AlignName, item.AlignAlgorithm, item.AlignCnt, item.AlignStatus));
            Assert.Equal((0.5, -0.25), (item.Dx, item.Dy));
            // Dt is expected in degrees, the same 1.5 given to CreateWithDegree.
            Assert.Equal(1.5, item.Dt, 9);
            // Only checks that a time was filled in, since its value depends on the clock.
            Assert.False(string.IsNullOrEmpty(item.Time));
        }
    }
}
