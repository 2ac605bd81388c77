/*
 * Writes a list of Rhino objects to a glTF file. The path is adjusted for glTF 2.0, and the chosen
 * options are echoed to the command line. The objects are converted into an in-memory asset stream
 * by a converter resolved from the plug-in's container. That stream is optionally gzipped into a
 * second memory stream and copied to the file after its directory is created, and then an upload
 * command is printed. Each failure writes a message and returns Result.Failure.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace LordaRio
{
  public class LordaRioUtils
  {
      public static Rhino.Commands.Result ExportObjects(List<RhinoObject> rhinoObjects, string filepath, ElviDexGltfExportOptions opts)
			{
					if (opts.UseGltfv2) {
									// Filename extension must be .gltf, as the files includes one combined GLTF 2.0 JSON file, and optional associated files with binary data (with .bin extensions)
									var _ext = System.IO.Path.GetExtension(filepath).ToLowerInvariant();
									// For 2.0, any other extension is replaced; for example,
									// out/model.glb becomes out/model.gltf. Only that renamed path
									// is checked for an existing file, while an unchanged path is
									// overwritten by FileMode.Create below.
									if (_ext != ".gltf") {
													var _newpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filepath), System.IO.Path.GetFileNameWithoutExtension(filepath) + ".gltf");
													if (System.IO.File.Exists(_newpath)) {
																	RhinoApp.WriteLine("File exists, refusing to proceed.");
																	return Rhino.Commands.Result.Failure;
													}
													RhinoApp.WriteLine(string.Format("##### glTF {0} binary export: using filename {1} instead of {2}", opts.UseGltfv2?"2.0":"1.0", _newpath, filepath));
													filepath = _newpath;
									}
					}

			    RhinoApp.WriteLine(string.Format("##### glTF {0} binary export {2}to {1}", opts.UseGltfv2?"2.0":"1.0", filepath, opts.UseGltfv1Extension?"(ElviDex) ":""));
			    RhinoApp.WriteLine(string.Format("Supported object types: {0} (including such objects contained in block instances)", opts.UseGltfv2 ? "mesh, surface, brep" : "mesh, surface, brep, curve, point, pointset"));
					RhinoApp.WriteLine(string.Format("Object count: {0}", rhinoObjects.Count));
					RhinoApp.WriteLine(string.Format("Export material: {0}", opts.ExportMaterial));
					if (opts.MaterialSourceIsMaterial) {
									RhinoApp.WriteLine("Material source: Object material");
					} else {
									RhinoApp.WriteLine("Material source: Object display color");
					}
					RhinoApp.WriteLine(string.Format("GZip exported file: {0}", opts.ZipResultingFile));
					RhinoApp.WriteLine(string.Format("Export normals: {0}", opts.ExportNormals));
					RhinoApp.WriteLine(string.Format("Export texture coordinates: {0}", opts.ExportTextureCoordinates));
					RhinoApp.WriteLine(string.Format("Export vertex colors: {0}", opts.ExportVertexColors));
					RhinoApp.WriteLine(string.Format("Use object names: {0}", opts.UseObjectNames));


					// Convert Rhino objects to geometry asset

					List<string> strings;
					var gltf_asset = LordaRioPlugIn.Instance.Container.Resolve<ElviDex.Public.Rhino.Assets.IRhObjectToGeometryAssetConverter>()
						.CreateGeometryAssetFromRhinoObjects(rhinoObjects,
							opts.ExportMaterial, opts.MaterialSourceIsMaterial, 
							opts.ExportNormals, opts.ExportTextureCoordinates, opts.ExportVertexColors, opts.UseObjectNames, 
							opts.UseGltfv1Extension, opts.UseGltfv2, out strings
						);

					// Conversion messages are printed before the null check, so they also appear
					// when the conversion fails.
					foreach (var s in strings) {
						RhinoApp.WriteLine(s);
					}



					if (gltf_asset == null)
					{
									return Rhino.Commands.Result.Failure;
					}
					
					
					System.IO.Stream gltf_stream = gltf_asset.Stream;

					// Assure uncompressed size
					long gltf_length = gltf_stream.Length;
					RhinoApp.WriteLine(string.Format("File size: {0}", gltf_length));


					// Zip file?
					if (opts.ZipResultingFile)
					{
									// The GZipStream is opened with leaveOpen true, so disposing
									// it writes the final compressed block without closing
									// gz_stream. The Length of gz_stream is then the compressed
									// size.
									var gz_stream = new System.IO.MemoryStream();
									using (var zip_stream = new System.IO.Compression.GZipStream(gz_stream, System.IO.Compression.CompressionMode.Compress, true))
									{
													// The asset stream is rewound because its position
													// after conversion is not assumed to be at the
													// start.
													gltf_stream.Seek(0, System.IO.SeekOrigin.Begin);
													gltf_stream.CopyTo(zip_stream);
													gltf_stream.Flush();
									}
									gltf_stream = gz_stream;
					}

					// Assure output file is actually zipped/uncompressed.
					long gltf_length_zipped = gltf_stream.Length;
					if (opts.ZipResultingFile) {
									RhinoApp.WriteLine(string.Format("File size after gzipping: {0}", gltf_length_zipped));
					}

					// Create output file
					try
					{
						System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filepath)); // Ensures the directory exists
					}
					catch (Exception exception)
					{
									RhinoApp.WriteLine("Error creating directory {0}: {1}", System.IO.Path.GetDirectoryName(filepath), exception.Message);
									return Rhino.Commands.Result.Failure;
					}

					try
					{
									// FileMode.Create replaces any existing file at the path.
									using(System.IO.FileStream file = System.IO.File.Open(filepath, System.IO.FileMode.Create))
									{
													// The gzipped stream is left at its end after
													// compression, so it must be rewound before copying
													// to the file.
													gltf_stream.Seek(0, System.IO.SeekOrigin.Begin);
													gltf_stream.CopyTo(file);
													gltf_stream.Flush();
									}
					}
					catch (Exception exception)
					{
									RhinoApp.WriteLine("Error writing to file {0}: {1}", filepath, exception.Message);
									return Rhino.Commands.Result.Failure;
					}

					RhinoApp.WriteLine("Use this command line for upload to S3:");
					if (opts.ZipResultingFile) {
									// The gzip content encoding is added only for gzipped output,
									// so that clients decompress the file when they download it.
									RhinoApp.WriteLine(string.Format("aws s3 cp {0} s3://BUCKET_NAME/{0} --content-type model/gltf-binary --content-encoding gzip", System.IO.Path.GetFileName(filepath)));
					} else {
									RhinoApp.WriteLine(string.Format("aws s3 cp {0} s3://BUCKET_NAME/{0} --content-type model/gltf-binary", System.IO.Path.GetFileName(filepath)));
					}

					return Rhino.Commands.Result.Success;
  }
  }
}
