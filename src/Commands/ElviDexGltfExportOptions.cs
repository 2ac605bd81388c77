/*
 * Holds the switches for the glTF export and lets the user change them on Rhino's command line.
 * Each boolean property backs one toggle in AskUser. AskUser seeds each toggle from the current
 * property value, lets the user flip toggles until the prompt ends, and then writes every toggle
 * back to its property. A single instance therefore remembers the last choices, and each later
 * prompt starts from them.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;

namespace LordaRio
{
  /// <summary>
	/// Options for the glTF3d exporter
	/// </summary>
	public class ElviDexGltfExportOptions
  {
				/// <summary>
				/// Every property not set here keeps the C# default of false. A new instance
				/// therefore prompts with glTF2 selected and every other toggle at its first label.
				/// </summary>
				public ElviDexGltfExportOptions()
				{
								ZipResultingFile = false;
								UseGltfv2 = true; // Default to version 2.0!
				}

				///<summary>Whether to export materials</summary>
        public bool ExportMaterial { get; set; }

				///<summary>Whether to use object material or display color when exporting materials</summary>
        public bool MaterialSourceIsMaterial { get; set; }

				///<summary>Whether to GZip the resulting file (in addition to .glb extension)</summary>
        public bool ZipResultingFile { get; set; }

				///<summary>Whether to export mesh normals</summary>
				public bool ExportNormals {get; set;}

				///<summary>Whether to export texture coordinates</summary>
				public bool ExportTextureCoordinates {get; set;}

				///<summary>Whether to export mesh vertex colors</summary>
				public bool ExportVertexColors {get; set;}

        ///<summary>Whether to use object names</summary>
        public bool UseObjectNames { get; set; }
        	
				///<summary>Whether to use the ElviDex glTF 1.0 extension for non-mesh geometry</summary>
				public bool UseGltfv1Extension { get; set; }

				///<summary>Whether to use glTF 1.0 or 2.0</summary>
				public bool UseGltfv2 { get; set; }


				///<summary>Ask user for export options</summary>
        public void AskUser()
        {
            // The first label passed to each OptionToggle names the false state and the second
            // names the true state. For example, Materials shows "No" for false.
            var bExportMaterial = new OptionToggle(ExportMaterial, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            // False here means the material comes from the object's display color. True means it
            // comes from the object's material.
            var bMaterialSourceIsMaterial = new OptionToggle(MaterialSourceIsMaterial, new LocalizeStringPair("DisplayColor", "DisplayColor"), new LocalizeStringPair("Material", "Material"));
            var bZipResultingFile = new OptionToggle(ZipResultingFile, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            var bExportNormals = new OptionToggle(ExportNormals, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            var bExportTextureCoordinates = new OptionToggle(ExportTextureCoordinates, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            var bExportVertexColors = new OptionToggle(ExportVertexColors, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            var bUseObjectNames = new OptionToggle(UseObjectNames, new LocalizeStringPair("No", "No"), new LocalizeStringPair("Yes", "Yes"));
            // False shows "None" and true shows "ElviDex" for the glTF 1.0 extension switch.
            var bUseGltfv1Extension = new OptionToggle(UseGltfv1Extension, new LocalizeStringPair("None", "None"), new LocalizeStringPair("ElviDex", "ElviDex"));
            // False selects glTF 1.0 and true selects glTF 2.0.
            var bUseGltfv2 = new OptionToggle(UseGltfv2, new LocalizeStringPair("glTF1", "glTF1"), new LocalizeStringPair("glTF2", "glTF2"));
            var go = new GetOption();
            go.SetCommandPrompt("Options for glTF export");
            // The toggles are added by ref, so clicking an option updates that toggle's
            // CurrentValue. The order of these calls is the order in which the options appear in
            // the prompt.
            go.AddOptionToggle("Zip", ref bZipResultingFile);
            go.AddOptionToggle("Materials", ref bExportMaterial);
            go.AddOptionToggle("MaterialSource", ref bMaterialSourceIsMaterial);
            go.AddOptionToggle("Normals", ref bExportNormals);
            go.AddOptionToggle("TextureCoord", ref bExportTextureCoordinates);
            go.AddOptionToggle("VertexColors", ref bExportVertexColors);
            go.AddOptionToggle("ObjectNames", ref bUseObjectNames);
            go.AddOptionToggle("glTFv1Extension", ref bUseGltfv1Extension);
            go.AddOptionToggle("Version", ref bUseGltfv2);

            // Clicking an option makes Get return GetResult.Option, and the loop shows the prompt
            // again so more toggles can be changed. Any other result leaves the loop.
            while( true)
            {
                var get_rc = go.Get();
                if( get_rc == GetResult.Option)
                    continue;

                break;
            }


            // The values are copied back no matter which result ended the loop. Because they are
            // stored on this instance, the next call starts from them.
            ExportMaterial = bExportMaterial.CurrentValue;
            MaterialSourceIsMaterial = bMaterialSourceIsMaterial.CurrentValue;
            ZipResultingFile = bZipResultingFile.CurrentValue;
            ExportNormals = bExportNormals.CurrentValue;
            ExportTextureCoordinates = bExportTextureCoordinates.CurrentValue;
            ExportVertexColors = bExportVertexColors.CurrentValue;
            UseObjectNames = bUseObjectNames.CurrentValue;
            UseGltfv1Extension = bUseGltfv1Extension.CurrentValue;
            UseGltfv2 = bUseGltfv2.CurrentValue;
		}
  }
}
