/*
 * Builds and maintains one AlignAgent per align definition in AlignAgentManager. Register records
 * the calling assembly, subscribes once to recipe-update events and fills the manager from the
 * recipe list. Each later recipe update drops agents no longer listed and adds agents for new
 * ones, leaving existing agents as they are. Update hands the agents of one subsystem freshly
 * built AlignModes, which also restarts their counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Aurora.Api;
using VisionCommon;

namespace VisionAligner
{
	public static class AlignerFactory
	{
		private static Logger _Logger = new Logger(nameof(AlignerFactory));
		/// <summary>
		/// Set by Register and read when a machine-specific mode is looked up, so Register must run
		/// first.
		/// </summary>
		private static Assembly _callingAssembly = null;
		private static IDisposable _EventDisposable;

		public static void Register()
		{
			try
			{
				VersionChecker.Print(Assembly.GetExecutingAssembly().GetName());
				// The assembly whose code called Register; machine-specific AlignMode types are
				// searched for there.
				_callingAssembly = Assembly.GetCallingAssembly();
				SetObservable();
				SetAlignAgentManager();
			}
			catch (Exception ex)
			{
				// A failure in any step is logged and the remaining steps are skipped.
				_Logger.FuncE(ex.Message);
			}
		}

		private static void SetObservable()
		{
			// Event Observable Used
			if (_EventDisposable == null)
			{
				var recipeUpdateObservable = VisionEventId.GetRecipeUpdateObservable();
				// The subscription is kept, so a repeated Register call does not subscribe again.
				_EventDisposable = recipeUpdateObservable.Subscribe(_ => UpdateAlignAgentManager());
			}
		}

		private static void SetAlignAgentManager()
		{
			// Align Agent All Clear
			AlignAgentManager.Clear();

			// Get Align Info List
			List<AlignInfo> alignInfos = VisionRecipeManager.GetAlignInfos();

			// Make Align Agent to Align Agent Info List
			foreach (AlignInfo info in alignInfos)
			{
				CreateAlignAgent(info);
			}
		}

		private static void UpdateAlignAgentManager()
		{
			List<AlignInfo> alignInfos = VisionRecipeManager.GetAlignInfos();

			// Agents whose align info is gone are removed first; only infos the manager reports as
			// new get an agent, and existing ones keep theirs.
			AlignAgentManager.DeleteUnusedAgent(alignInfos);

			foreach (AlignInfo info in alignInfos)
			{
				if (AlignAgentManager.IsNewAlignInfo(info))
				{
					CreateAlignAgent(info);
				}
			}
		}

		private static void CreateAlignAgent(AlignInfo alignInfo)
		{
			AlignRecipe alignRecipe = VisionRecipeManager.GetAlignRecipe(alignInfo);
			AlignMode alignMode = CreateAlignMode(alignInfo, alignRecipe.ProcParams.AlignMode);
			AlignAgent alignAgent = new AlignAgent(alignInfo, alignMode);

			AlignAgentManager.SetAlignAgent(alignInfo, alignAgent);
		}

		public static void Update(SubSysInfo subSysInfo)
		{
			foreach (AlignInfo info in VisionRecipeManager.GetAlignInfos(subSysInfo))
			{
				Aligner aligner = AlignAgentManager.GetAlignAgent(info);
				AlignRecipe recipe = VisionRecipeManager.GetAlignRecipe(info);
				AlignMode alignMode = CreateAlignMode(info, recipe.ProcParams.AlignMode);

				// Infos with no registered agent are skipped.
				if (aligner == null)
					continue;

				aligner.UpdateRecipe(alignMode);
			}
		}

		/// <summary>
		/// eStage and eHead map to the built-in modes, and eMIGCM and eAutoBot go to the reflective
		/// lookup; any other value gives null.
		/// </summary>
		private static AlignMode CreateAlignMode(AlignInfo alignInfo, eAlignMode alignMode)
		{
			switch (alignMode)
			{
				case eAlignMode.eStage:
					return (new AlignModeStage(alignInfo));

				case eAlignMode.eHead:
					return (new AlignModeHead(alignInfo));
				case eAlignMode.eMIGCM:
				case eAlignMode.eAutoBot:
					return CreateAlignModeFromMachine(alignInfo, alignMode);
			}

			return null;
		}

		private static AlignMode CreateAlignModeFromMachine(AlignInfo alignInfo, eAlignMode alignMode)
		{
			Type tAlignMode = typeof(AlignMode);
			string typeName = alignMode.ToString();
			// Matching is on the exact enum name, e.g. eAutoBot needs an exported AlignMode
			// subclass named eAutoBot with a constructor taking AlignInfo.
			foreach (var type in _callingAssembly.GetExportedTypes())
			{
				if (typeName == type.Name && tAlignMode.IsAssignableFrom(type))
				{
					var ctor = type.GetConstructor(new Type[] { typeof(AlignInfo) });
					return (AlignMode)ctor.Invoke(new object[] { alignInfo });
				}
			}
			_Logger.FuncE($"Fail to create AlignMode : {alignMode}");
			return null;
		}
	}
}
