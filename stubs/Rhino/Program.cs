// Stand-in for Rhino, the CAD program that hosts the plug-in: reads a document file, creates the
// plug-in class and every command class of the plug-in assembly, and runs the commands typed on
// standard input, one a line: the plug-in's commands by their English name, Export and SaveAs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace RhinoHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: dotnet run --project stubs/Rhino -- DOCUMENT.json");
				return 2;
			}
			var doc = DocumentFile.Read(args[0]);
			RhinoDoc.ActiveDoc = doc;

			var types = Assembly.Load("LordaRio").GetTypes().Where(t => !t.IsAbstract).ToList();
			var plugIns = types.Where(t => typeof(PlugIn).IsAssignableFrom(t)).Select(t => (PlugIn)Activator.CreateInstance(t)).ToList();
			var commands = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();

			while (true)
			{
				RhinoApp.WriteLine("Command:");
				var line = Console.In.ReadLine();
				if (line == null)
					return 0;
				line = line.Trim();
				if (line.Length == 0)
					continue;
				var command = commands.FirstOrDefault(c => string.Equals(c.EnglishName, line, StringComparison.OrdinalIgnoreCase));
				Result result;
				if (command != null)
					result = command.ExecuteCommand(doc, RunMode.Interactive);
				else if (line == "Export" || line == "SaveAs")
					result = WriteFile(doc, plugIns.OfType<FileExportPlugIn>(), line == "Export");
				else
				{
					RhinoApp.WriteLine("Unknown command: " + line);
					continue;
				}
				RhinoApp.WriteLine("Result: " + result);
			}
		}

		/// <summary>Export (the objects picked, marked selected) or SaveAs (the whole document) through
		/// the plug-in whose file type has the file name's extension</summary>
		private static Result WriteFile(RhinoDoc doc, IEnumerable<FileExportPlugIn> plugIns, bool selectedOnly)
		{
			var selected = new List<RhinoObject>();
			try
			{
				if (selectedOnly)
				{
					var go = new GetObject();
					go.SetCommandPrompt("Select objects to export");
					if (go.GetMultiple(1, 0) != GetResult.Object)
						return Result.Cancel;
					for (int i = 0; i < go.ObjectCount; i++)
						selected.Add(go.Object(i).Object());
					selected.ForEach(o => o.Select(true));
				}
				var filename = RhinoGet.GetFileNameScripted(selectedOnly ? GetFileNameMode.Export : GetFileNameMode.Save, "untitled.glb");
				if (string.IsNullOrEmpty(filename))
					return Result.Cancel;
				if (File.Exists(filename))
				{
					RhinoApp.WriteLine("File exists, refusing to proceed.");
					return Result.Failure;
				}
				var options = new FileWriteOptions { WriteSelectedObjectsOnly = selectedOnly };
				var extension = Path.GetExtension(filename).TrimStart('.');
				foreach (var plugIn in plugIns)
				{
					int index = plugIn.FileTypes(options).Types.FindIndex(t => string.Equals(t.Item2, extension, StringComparison.OrdinalIgnoreCase));
					if (index < 0)
						continue;
					var written = plugIn.ExportFile(filename, index, doc, options);
					return written == WriteFileResult.Success ? Result.Success : written == WriteFileResult.Cancel ? Result.Cancel : Result.Failure;
				}
				RhinoApp.WriteLine("No plug-in writes ." + extension + " files.");
				return Result.Failure;
			}
			finally
			{
				selected.ForEach(o => o.Select(false));
			}
		}
	}
}
