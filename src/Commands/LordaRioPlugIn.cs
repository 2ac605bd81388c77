using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.DocObjects;

namespace LordaRio
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class LordaRioPlugIn : Rhino.PlugIns.FileExportPlugIn
    {
    	private Castle.Windsor.WindsorContainer WindsorContainer;

        public LordaRioPlugIn()
        {
            Instance = this;
            ExportOptions = new ElviDexGltfExportOptions();
        }

        ///<summary>Gets the only instance of the LordaRioPlugIn plug-in.</summary>
        public static LordaRioPlugIn Instance { get; private set; }

        public Castle.Windsor.WindsorContainer Container
        {
            get
            {
                if (WindsorContainer == null)
                {
                    WindsorContainer = new Castle.Windsor.WindsorContainer();

					WindsorContainer.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();

                    WindsorContainer.Install(Castle.Windsor.Installer.FromAssembly.Named("SdPublicLib"));
				    var container = WindsorContainer.Resolve<ElviDex.Public.Container.IIocContainer>();
				    if (container.SetContainer(WindsorContainer))
				    {
				        WindsorContainer = (Castle.Windsor.WindsorContainer)container.GetContainer();
				    }

				    WindsorContainer.Install(
                        Castle.Windsor.Installer.FromAssembly.Named("SdGhPublicLib"));
                }

                return WindsorContainer;
            }
        }

        ///<summary>Gets the options used for glTF3d export</summary>
        public ElviDexGltfExportOptions ExportOptions { get; private set; }
        private int FileTypeIndexGltf { get; set; }

        protected override FileTypeList AddFileTypes(FileWriteOptions options)
        {
            var file_types = new FileTypeList();
            FileTypeIndexGltf = file_types.AddFileType("glTF 1.0/2.0 binary (ElviDex)", "glb");
            return file_types;
        }


        protected override WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options)
		{
					ExportOptions.AskUser();

					var opts = new ObjectEnumeratorSettings();
					opts.NormalObjects = true;
					if (options.WriteSelectedObjectsOnly)
									opts.SelectedObjectsFilter = true;

					// Apart from meshes, also export other geometry types (as supported by the glTF mesh extension),
					// that are resolved to meshes by the Conversions class.
					if (ExportOptions.UseGltfv2 || !ExportOptions.UseGltfv1Extension) {
									opts.ObjectTypeFilter = (ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface | ObjectType.InstanceReference);
					} else {
									opts.ObjectTypeFilter = (ObjectType.Mesh | ObjectType.Brep | ObjectType.PointSet | ObjectType.Surface | ObjectType.Point | ObjectType.Curve | ObjectType.InstanceReference);
					}

					List<Rhino.DocObjects.RhinoObject> rhinoObjects = new List<RhinoObject>(doc.Objects.FindByFilter(opts));

					var result = Result.Nothing;
					try
									{
									result = LordaRioUtils.ExportObjects(rhinoObjects, filename, ExportOptions);
									}
					catch (Exception ex)
									{
									RhinoApp.WriteLine(ex.Message);
									}
					if (result == Result.Cancel)
									return WriteFileResult.Cancel;
					else if (result == Result.Success)
									return WriteFileResult.Success;
					return WriteFileResult.Failure;
	}
  }
}
