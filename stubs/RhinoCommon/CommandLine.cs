// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): Rhino's command line on
// standard input and output, commands, getters with toggle options, and file export plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino
{
	public static class RhinoApp
	{
		public static void WriteLine(string message) { Console.Out.WriteLine(message); }
		public static void WriteLine(string format, params object[] args) { Console.Out.WriteLine(format, args); }
		public static void Write(string message) { Console.Out.Write(message); }

		/// <summary>Prints the prompt and reads one line of standard input; null at its end</summary>
		internal static string Ask(string prompt)
		{
			WriteLine(prompt);
			return Console.In.ReadLine();
		}
	}
}

namespace Rhino.UI
{
	public class LocalizeStringPair
	{
		public string English { get; private set; }
		public LocalizeStringPair(string english, string local) { English = english; }
	}
}

namespace Rhino.Commands
{
	public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

	public enum RunMode { Interactive = 0, Scripted = 1 }

	public abstract class Command
	{
		public abstract string EnglishName { get; }
		protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
		/// <summary>How the host starts the command</summary>
		public Result ExecuteCommand(RhinoDoc doc, RunMode mode) { return RunCommand(doc, mode); }
	}
}

namespace Rhino.Input
{
	public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 8, Object = 12, String = 13 }

	public enum GetFileNameMode { Open = 0, Save = 1, Import = 2, Export = 3 }

	public static class RhinoGet
	{
		/// <summary>The typed file name as a full path; "" for an empty line, null at the end of input</summary>
		public static string GetFileNameScripted(GetFileNameMode mode, string defaultName)
		{
			var line = RhinoApp.Ask(string.Format("File name <{0}>:", defaultName));
			if (line == null || line.Trim().Length == 0)
				return line == null ? null : "";
			return Path.GetFullPath(line.Trim());
		}
	}
}

namespace Rhino.Input.Custom
{
	public class OptionToggle
	{
		private readonly Rhino.UI.LocalizeStringPair off, on;
		public bool CurrentValue { get; set; }
		public OptionToggle(bool initialValue, Rhino.UI.LocalizeStringPair offValue, Rhino.UI.LocalizeStringPair onValue) { CurrentValue = initialValue; off = offValue; on = onValue; }
		public override string ToString() { return (CurrentValue ? on : off).English; }
	}

	/// <summary>Prompt and toggle options shared by the getters</summary>
	public abstract class GetBaseClass
	{
		private string prompt = "";
		private readonly List<Tuple<string, OptionToggle>> options = new List<Tuple<string, OptionToggle>>();
		public void SetCommandPrompt(string prompt) { this.prompt = prompt; }
		public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
		{
			options.Add(Tuple.Create(englishName, toggleValue));
			return options.Count;
		}

		/// <summary>Reads one answer: null at the end of input, "" for an empty line, null after an
		/// option name (the option is toggled and Option given back), else the text</summary>
		internal string Read(out GetResult result)
		{
			var text = prompt;
			if (options.Count > 0)
				text += " ( " + string.Join(" ", options.Select(o => o.Item1 + "=" + o.Item2)) + " )";
			var line = RhinoApp.Ask(text + ":");
			result = line == null ? GetResult.Cancel : line.Trim().Length == 0 ? GetResult.Nothing : GetResult.NoResult;
			if (line == null)
				return null;
			var option = options.FirstOrDefault(o => string.Equals(o.Item1, line.Trim(), StringComparison.OrdinalIgnoreCase));
			if (option != null)
			{
				option.Item2.CurrentValue = !option.Item2.CurrentValue;
				result = GetResult.Option;
			}
			return line.Trim();
		}
	}

	public class GetOption : GetBaseClass
	{
		public GetResult Get()
		{
			GetResult result;
			var text = Read(out result);
			if (result == GetResult.NoResult)
			{
				RhinoApp.WriteLine("Unknown command option \"" + text + "\".");
				return Get();
			}
			return result;
		}
	}

	public class GetObject : GetBaseClass
	{
		private readonly List<ObjRef> picked = new List<ObjRef>();
		private bool preSelect = true, clearOnEntry = true, unselectOnExit = true;
		public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
		public bool GroupSelect { get; set; }
		public bool SubObjectSelect { get; set; }
		public bool DeselectAllBeforePostSelect { get; set; }
		/// <summary>No object is selected before a command starts in the stand-in</summary>
		public bool ObjectsWerePreselected { get { return false; } }
		public int ObjectCount { get { return picked.Count; } }
		public ObjRef Object(int index) { return picked[index]; }
		public void EnableClearObjectsOnEntry(bool enable) { clearOnEntry = enable; }
		public void EnableUnselectObjectsOnExit(bool enable) { unselectOnExit = enable; }
		public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { preSelect = enable; }

		/// <summary>"All" picks every document object that the filter lets through; names separated
		/// by spaces pick the objects of those names</summary>
		public GetResult GetMultiple(int minimumNumber, int maximumNumber)
		{
			GetResult result;
			var text = Read(out result);
			if (result != GetResult.NoResult)
				return result;
			var names = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			bool all = names.Length == 1 && names[0] == "All";
			picked.Clear();
			picked.AddRange(RhinoDoc.ActiveDoc.Objects
				.Where(o => (o.ObjectType & GeometryFilter) != 0 && (all || names.Contains(o.Attributes.Name)))
				.Select(o => new ObjRef(o)));
			if (picked.Count < Math.Max(1, minimumNumber))
			{
				RhinoApp.WriteLine("No object selected.");
				return GetResult.Nothing;
			}
			return GetResult.Object;
		}
	}
}

namespace Rhino.FileIO
{
	public class FileWriteOptions
	{
		public bool WriteSelectedObjectsOnly { get; set; }
	}
}

namespace Rhino.PlugIns
{
	using Rhino.FileIO;

	public enum WriteFileResult { Cancel = -1, Failure = 0, Success = 1 }

	public class FileTypeList
	{
		public List<Tuple<string, string>> Types { get; } = new List<Tuple<string, string>>();
		public int AddFileType(string description, string extension) { Types.Add(Tuple.Create(description, extension)); return Types.Count - 1; }
	}

	public abstract class PlugIn { }

	public abstract class FileExportPlugIn : PlugIn
	{
		protected abstract FileTypeList AddFileTypes(FileWriteOptions options);
		protected abstract WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options);
		/// <summary>How the host asks the file types and writes a file</summary>
		public FileTypeList FileTypes(FileWriteOptions options) { return AddFileTypes(options); }
		public WriteFileResult ExportFile(string filename, int index, RhinoDoc doc, FileWriteOptions options) { return WriteFile(filename, index, doc, options); }
	}
}
