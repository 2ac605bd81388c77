/*
 * Runs the export as a Rhino command. It first asks for the glTF options, then collects objects
 * the user either preselected or picks now. Next it asks for a target file path and refuses one
 * that already exists. Finally it passes the objects, path and options to
 * LordaRioUtils.ExportObjects. The options object belongs to the plug-in, so choices made here
 * carry over to the plug-in's file-export path and to later runs.
 */
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace LordaRio
{
  [System.Runtime.InteropServices.Guid("a67a1dde-357c-4111-a7bd-15231d0c1783")]
  public class LordaRioCommand : Command
  {
      public LordaRioCommand()
      {
          // Rhino only creates one instance of each command class defined in a
          // plug-in, so it is safe to store a refence in a static property.
          Instance = this;
      }

      ///<summary>The command instance.</summary>
      public static LordaRioCommand Instance { get; private set; }

      public override string EnglishName
      {
          // This is the command name the user types at the Rhino command line.
          get { return "sdGltfExporter"; }
      }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The shared plug-in instance is edited in place, so changes made in the prompt stay in
        // effect after the command ends.
        ElviDexGltfExportOptions opts = LordaRioPlugIn.Instance.ExportOptions;
        opts.AskUser();

        //
        // Select objects pipeline
        //

        var go = new Rhino.Input.Custom.GetObject();
        go.SetCommandPrompt("Select objects for glTF export");
        // This type filter is fixed and does not depend on the options just chosen.
        go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface | ObjectType.PointSet | ObjectType.Curve | ObjectType.Point | ObjectType.InstanceReference;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        go.EnableClearObjectsOnEntry(false);
        go.EnableUnselectObjectsOnExit(false);
        go.DeselectAllBeforePostSelect = false;

        bool was_selected = false;
        while (true)
        {
            // A minimum of 1 and a maximum of 0 means at least one object, with no upper limit.
            var _res = go.GetMultiple(1, 0);
            if (_res == Rhino.Input.GetResult.Option)
            {
                // Preselection is turned off so the next prompt waits for interactive picks.
                // Objects gathered so far are kept, because clearing on entry is disabled.
                go.EnablePreSelect(false, true);
                continue;
            }
            else if (_res != Rhino.Input.GetResult.Object)
            {
                return Rhino.Commands.Result.Cancel;
            }
            else if (go.ObjectsWerePreselected)
            {
                // A preselected batch returns at once. The loop prompts again so the user can add
                // objects, and it records that the preselected objects need unselecting later.
                was_selected = true;
                go.EnablePreSelect(false, true);
                continue;
            }
            break;
        }

        // Deselect all objects
        if (was_selected)
        {
            // Only a run that used preselection unselects the gathered objects and redraws the
            // views.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var _rhobject = go.Object(i).Object();
                if (_rhobject != null)
                    _rhobject.Select(false);
            }
            doc.Views.Redraw();
        }

        //
        // /Select objects pipeline
        //

        var rhinoObjects = new List<Rhino.DocObjects.RhinoObject>();
        for (int i = 0; i < go.ObjectCount; i++)
        {
            var rhinoObject = go.Object(i).Object();
            if (rhinoObject != null)
                rhinoObjects.Add(rhinoObject);
        }

        //
        // Get output file path pipeline
        //

        var filepath = RhinoGet.GetFileNameScripted( GetFileNameMode.Export, "ElviDex.glb");
        // A null or empty path means the file dialog was cancelled.
        if (filepath == null || filepath.Length == 0)
            return Result.Cancel;
        // A trailing ".3dm" is removed, so "model.3dm" becomes "model". Paths such as "model.glb"
        // are left unchanged.
        if (filepath.EndsWith(".3dm"))
            filepath = filepath.Substring(0, filepath.Length - 4);
        // The existence check uses the path after stripping. An existing file stops the export
        // with Failure and does not overwrite it.
        if (File.Exists(filepath))
        {
            RhinoApp.WriteLine("File exists, refusing to proceed.");
            return Result.Failure;
        }

        //
        // /Get output file path pipeline
        //

        return LordaRioUtils.ExportObjects(rhinoObjects, filepath, opts);
    }
  }
}
