/*
 * Describes a surface material for a geometry export, built from Grasshopper input values, and
 * turns it into an anonymous object whose shape a JSON serializer then writes. Both constructors
 * first call Reset to set every field to a default, then overwrite only the fields whose inputs
 * are present and of the expected type. Any input keyed Metalness, Roughness or Normal map
 * switches the version from "1.0" to "2.0", and ToObjectForJSON uses that version to pick its
 * output shape. Equals and GetHashCode cover every field, including the two settable ones (type
 * and FlatShading).
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;

using Newtonsoft.Json;
using RH = Rhino.RhinoApp;
using RHC = Rhino.Commands;
using Rhino.Display;

namespace DalraDor
{
    /// <summary>
    /// Holds one material's values; only type and FlatShading can change after construction, all
    /// other fields are set by a constructor.
    /// </summary>
    public class ElviDexMaterial : IEquatable<ElviDexMaterial>
    {
        /// <summary>
        /// Either "1.0" or "2.0"; it decides which of the three shapes ToObjectForJSON returns.
        /// </summary>
        private string _version;

        /// <summary>
        /// Stays -1 unless a constructor or the type setter supplies a value.
        /// </summary>
        private int _type;
        private Color _color;
        private string _bitmapTextureURL;
        /// <summary>
        /// Metalness, roughness and transparency use -1 as a temporary marker while the dictionary
        /// constructor parses them; once it finishes they hold a real value.
        /// </summary>
        private double _metalness;
        private string _metalnessTextureURL;
        private double _roughness;
        private string _roughnessTextureURL;
        private string _bumpTextureURL;
        private string _normalTextureURL;
        private double _transparency;
        private string _transparencyTextureURL;
        private string _environmentTextureURL;
        /// <summary>
        /// Optional; when null and the Rhino-material JSON shape is chosen, a DisplayMaterial is
        /// built from _color instead.
        /// </summary>
        private DisplayMaterial _rhmaterial;
        private bool _FlatShading;

        /// <summary>
        /// Sets only the base-colour fields and texture URLs it is given; metalness, roughness,
        /// normal map and transparency stay at their Reset defaults, so the version remains "1.0".
        /// </summary>
        public ElviDexMaterial(
            int type,
            Color color,
            DisplayMaterial rhmaterial = null,
            string bitmapTextureURL = null,
            string bumpTextureURL = null,
            string transparencyTextureURL = null,
            string environmentTextureURL = null)
        {
            // Must run before the assignments below, which overwrite the defaults; any parameter
            // left at null keeps the null default.
            Reset();

            _type = type;
            _color = color;
            _bitmapTextureURL = bitmapTextureURL;
            _bumpTextureURL = bumpTextureURL;
            _transparencyTextureURL = transparencyTextureURL;
            _environmentTextureURL = environmentTextureURL;
            _rhmaterial = rhmaterial;
        }

        /// <summary>
        /// Compares field by field through the public properties and returns false at the first
        /// difference; other must not be null, because the first check reads other.version.
        /// </summary>
        public bool Equals(ElviDexMaterial other)
        {
            // Checked first, so a "1.0" and a "2.0" material never compare equal, even with the
            // same colour and textures.
            if (version != other.version)
                return false;
            if (type != other.type)
                return false;
            if (color != other.color)
                return false;
            if (!string.Equals(bitmapTextureURL, other.bitmapTextureURL))
                return false;
            if (metalness != other.metalness)
                return false;
            if (metalnessTextureURL != other.metalnessTextureURL)
                return false;
            if (roughness != other.roughness)
                return false;
            if (roughnessTextureURL != other.roughnessTextureURL)
                return false;
            if (!string.Equals(bumpTextureURL, other.bumpTextureURL))
                return false;
            if (!string.Equals(normalTextureURL, other.normalTextureURL))
                return false;
            if (transparency != other.transparency)
                return false;
            if (!string.Equals(transparencyTextureURL, other.transparencyTextureURL))
                return false;
            if (!string.Equals(environmentTextureURL, other.environmentTextureURL))
                return false;
            if (!FlatShading.Equals(other.FlatShading))
                return false;
            // object.Equals first handles the null cases (two nulls are equal, one null is not),
            // then defers to whatever equality DisplayMaterial defines.
            if (!object.Equals(rhmaterial, other.rhmaterial))
                return false;

            return true;
        }

        /// <summary>
        /// Sets the defaults: version "1.0", type -1, light grey, no metalness, roughness 0.5, no
        /// transparency, no flat shading, and every URL and the Rhino material null.
        /// </summary>
        private void Reset()
        {
            _version = "1.0";
            _type = -1;
            _color = Color.LightGray;
            _bitmapTextureURL = null;
            _metalness = 0;
            _metalnessTextureURL = null;
            _roughness = 0.5;
            _roughnessTextureURL = null;
            _bumpTextureURL = null;
            _normalTextureURL = null;
            _transparency = 0;
            _transparencyTextureURL = null;
            _environmentTextureURL = null;
            _rhmaterial = null;
            _FlatShading = false;
        }

        /// <summary>
        /// Folds each field into a running value with the 17/23 scheme, in the same field order as
        /// Equals; changing type or FlatShading later changes the result.
        /// </summary>
        public override int GetHashCode()
        {
            // Example: the first step gives 17 * 23 + version.GetHashCode(), which is 391 plus
            // that hash; the arithmetic wraps on overflow in C#'s default unchecked context.
            int hash = 17;
            hash = hash * 23 + version.GetHashCode();
            hash = hash * 23 + type.GetHashCode();
            hash = hash * 23 + color.GetHashCode();
            // A null URL is skipped rather than hashed, so a null URL and one whose string hash is
            // zero contribute the same value.
            if (bitmapTextureURL != null)
                hash = hash * 23 + bitmapTextureURL.GetHashCode();
            hash = hash * 23 + metalness.GetHashCode();
            if (metalnessTextureURL != null)
                hash = hash * 23 + metalnessTextureURL.GetHashCode();
            hash = hash * 23 + roughness.GetHashCode();
            if (roughnessTextureURL != null)
                hash = hash * 23 + roughnessTextureURL.GetHashCode();
            if (bumpTextureURL != null)
                hash = hash * 23 + bumpTextureURL.GetHashCode();
            if (normalTextureURL != null)
                hash = hash * 23 + normalTextureURL.GetHashCode();
            hash = hash * 23 + transparency.GetHashCode();
            if (transparencyTextureURL != null)
                hash = hash * 23 + transparencyTextureURL.GetHashCode();
            if (environmentTextureURL != null)
                hash = hash * 23 + environmentTextureURL.GetHashCode();
            hash = hash * 23 + FlatShading.GetHashCode();
            // Instead of the material object itself, its colours, shine, transparency and
            // two-sided flag are hashed, so only these properties affect the hash.
            if (rhmaterial != null)
            {
                hash = hash * 23 + rhmaterial.Ambient.GetHashCode();
                hash = hash * 23 + rhmaterial.BackAmbient.GetHashCode();
                hash = hash * 23 + rhmaterial.BackDiffuse.GetHashCode();
                hash = hash * 23 + rhmaterial.BackEmission.GetHashCode();
                hash = hash * 23 + rhmaterial.BackShine.GetHashCode();
                hash = hash * 23 + rhmaterial.BackSpecular.GetHashCode();
                hash = hash * 23 + rhmaterial.BackTransparency.GetHashCode();
                hash = hash * 23 + rhmaterial.Diffuse.GetHashCode();
                hash = hash * 23 + rhmaterial.Emission.GetHashCode();
                hash = hash * 23 + rhmaterial.IsTwoSided.GetHashCode();
                hash = hash * 23 + rhmaterial.Shine.GetHashCode();
                hash = hash * 23 + rhmaterial.Specular.GetHashCode();
                hash = hash * 23 + rhmaterial.Transparency.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Reads values straight from a component's input parameters, matching each input by its
        /// display name.
        /// </summary>
        [Obsolete("use ElviDexMaterial(Dictionary<string, IGH_Goo> instead")]
        private ElviDexMaterial(IGH_Component comp)
        {
            Reset();

            // An input with a name not listed below is ignored, and a missing input leaves its
            // field at the Reset default.
            foreach (IGH_Param input in comp.Params.Input)
            {
                if (input.Name == "MaterialIndex")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            // A direct cast rather than "as": an item that is not a GH_Integer
                            // throws out of the constructor, and only the first non-null item is
                            // used.
                            GH_Integer val = (GH_Integer)goo;
                            if (val != null)
                            {
                                _type = val.Value;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Color")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_Colour val = (GH_Colour)goo;
                            if (val != null)
                            {
                                _color = val.Value;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Material")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_Material val = null;
                            // Unlike the other inputs, a failed cast here is caught and the item
                            // skipped, so the loop moves on to the next item looking for a
                            // material.
                            try
                            {
                                val = (GH_Material)goo;
                            }
                            catch (Exception)
                            {
                                val = null;
                            }
                            if (val != null)
                            {
                                _rhmaterial = val.Value;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Texture color URL")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_String val = (GH_String)goo;
                            if (val != null && val.Value != null && val.Value.Length > 0)
                            {
                                string TextureURL = val.Value.Trim();
                                // The search stops at the first non-empty string; if
                                // Utilities.CheckURLValid rejects it, the field stays null and
                                // later items are not tried.
                                if (!Utilities.CheckURLValid(TextureURL))
                                    break;
                                _bitmapTextureURL = TextureURL;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Texture bump URL")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_String val = (GH_String)goo;
                            if (val != null && val.Value != null && val.Value.Length > 0)
                            {
                                string TextureURL = val.Value.Trim();
                                if (!Utilities.CheckURLValid(TextureURL))
                                    break;
                                _bumpTextureURL = TextureURL;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Texture transparency URL")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_String val = (GH_String)goo;
                            if (val != null && val.Value != null && val.Value.Length > 0)
                            {
                                string TextureURL = val.Value.Trim();
                                if (!Utilities.CheckURLValid(TextureURL))
                                    break;
                                _transparencyTextureURL = TextureURL;
                                break;
                            }
                        }
                    }
                }
                else if (input.Name == "Texture environment URL")
                {
                    if (input.VolatileData.DataCount > 0)
                    {
                        foreach (IGH_Goo goo in input.VolatileData.AllData(true))
                        {
                            GH_String val = (GH_String)goo;
                            if (val != null && val.Value != null && val.Value.Length > 0)
                            {
                                string TextureURL = val.Value.Trim();
                                if (!Utilities.CheckURLValid(TextureURL))
                                    break;
                                _environmentTextureURL = TextureURL;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the material from values keyed by input name. Each lookup uses "as", so a value
        /// of the wrong Goo type is ignored and the field keeps its Reset default.
        /// </summary>
        public ElviDexMaterial(Dictionary<string, IGH_Goo> dict)
        {
            Reset();

            // A key that is present but mapped to null counts as missing, which guards the "as"
            // casts that follow.
            if (dict.ContainsKey("MaterialIndex") && dict["MaterialIndex"] != null)
            {
                GH_Integer val = dict["MaterialIndex"] as GH_Integer;
                if (val != null)
                {
                    _type = val.Value;
                }
            }

            if (dict.ContainsKey("Color") && dict["Color"] != null)
            {
                GH_Colour val = dict["Color"] as GH_Colour;
                if (val != null)
                {
                    _color = val.Value;
                }
            }

            // Accepts either a full material or a plain colour; a colour is wrapped in a new
            // DisplayMaterial built from it.
            if (dict.ContainsKey("Material") && dict["Material"] != null)
            {
                GH_Material val = dict["Material"] as GH_Material;
                if(val != null)
                {
                    _rhmaterial = val.Value;
                }
                else
                {
                    GH_Colour colVal = dict["Material"] as GH_Colour;
                    if(colVal != null)
                    {
                        _rhmaterial = new DisplayMaterial(colVal.Value);
                    }
                }
            }

            // "Texture color URL" wins over "Texture" when both are present and non-null; the same
            // precedence applies to the bump and transparency aliases below.
            string texColorId = null;
            if (dict.ContainsKey("Texture color URL") && dict["Texture color URL"] != null)
                texColorId = "Texture color URL";
            else if (dict.ContainsKey("Texture") && dict["Texture"] != null)
                texColorId = "Texture";
            if(texColorId != null)
            {
                GH_String val = dict[texColorId] as GH_String;
                if (val != null && val.Value != null && val.Value.Length > 0)
                {
                    string TextureURL = val.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _bitmapTextureURL = TextureURL;
                    }
                }
            }

            // Metalness may arrive as a texture URL string or as a number, and the two are told
            // apart by trying the string first.
            string metalnessId = null;
            if (dict.ContainsKey("Metalness") && dict["Metalness"] != null)
                metalnessId = "Metalness";
            if (metalnessId != null)
            {
                // The key alone switches to the version 2.0 output, even if its value later parses
                // to nothing usable.
                _version = "2.0";

                GH_String strVal = dict[metalnessId] as GH_String;
                // -1 marks that no URL was accepted yet. Example: a GH_Number of 0.3 is not a
                // GH_String, so the value stays -1 and the numeric branch below sets it to 0.3.
                _metalness = -1;
                if (strVal != null && strVal.Value != null && strVal.Value.Length > 0)
                {
                    string TextureURL = strVal.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _metalness = 1;
                        _metalnessTextureURL = TextureURL;
                    }
                }
                // A valid URL sets metalness to 1 so that the texture's values apply unscaled;
                // otherwise the value is read as a number.
                if (_metalness < 0)
                {
                    GH_Number numVal = dict[metalnessId] as GH_Number;
                    if (numVal != null)
                    {
                        _metalness = numVal.Value;
                    }
                    else
                    {
                        // Reached for an empty string, an invalid URL or any other Goo type, and
                        // it restores the Reset default of 0.
                        _metalness = 0;
                    }
                }
            }

            string roughnessId = null;
            if (dict.ContainsKey("Roughness") && dict["Roughness"] != null)
                roughnessId = "Roughness";
            if (roughnessId != null)
            {
                _version = "2.0";

                GH_String strVal = dict[roughnessId] as GH_String;
                // Same string-then-number parsing as metalness; a valid URL sets roughness to 1
                // and a failed parse falls back to 0.5, the Reset default.
                _roughness = -1;
                if (strVal != null && strVal.Value != null && strVal.Value.Length > 0)
                {
                    string TextureURL = strVal.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _roughness = 1;
                        _roughnessTextureURL = TextureURL;
                    }
                }
                if (_roughness < 0)
                {
                    GH_Number numVal = dict[roughnessId] as GH_Number;
                    if (numVal != null)
                    {
                        _roughness = numVal.Value;
                    }
                    else
                    {
                        _roughness = 0.5;
                    }
                }
            }

            // Bump maps do not change the version; the URL is kept only if Utilities.CheckURLValid
            // accepts it.
            string bumpTextureId = null;
            if (dict.ContainsKey("Texture bump URL") && dict["Texture bump URL"] != null)
                bumpTextureId = "Texture bump URL";
            else if (dict.ContainsKey("Bump map") && dict["Bump map"] != null)
                bumpTextureId = "Bump map";
            if(bumpTextureId != null)
            {
                GH_String val = dict[bumpTextureId] as GH_String;
                if (val != null && val.Value != null && val.Value.Length > 0)
                {
                    string TextureURL = val.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _bumpTextureURL = TextureURL;
                    }
                }
            }

            // Normal maps exist only in the version 2.0 output, so the key switches the version
            // just as metalness and roughness do.
            string normalId = null;
            if (dict.ContainsKey("Normal map") && dict["Normal map"] != null)
                normalId = "Normal map";
            if (normalId != null)
            {
                _version = "2.0";

                GH_String val = dict[normalId] as GH_String;
                if (val != null && val.Value != null && val.Value.Length > 0)
                {
                    string TextureURL = val.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _normalTextureURL = TextureURL;
                    }
                }
            }

            // Unlike metalness and roughness, neither transparency key changes the version.
            string transparencyTextureId = null;
            if (dict.ContainsKey("Texture transparency URL") && dict["Texture transparency URL"] != null)
                transparencyTextureId = "Texture transparency URL";
            else if (dict.ContainsKey("Opacity") && dict["Opacity"] != null)
                transparencyTextureId = "Opacity";
            if (transparencyTextureId != null)
            {
                GH_String strVal = dict[transparencyTextureId] as GH_String;
                _transparency = -1;
                if (strVal != null && strVal.Value != null && strVal.Value.Length > 0)
                {
                    string TextureURL = strVal.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        // With a texture URL the scalar transparency is 0, so the texture alone
                        // controls transparency.
                        _transparency = 0;
                        _transparencyTextureURL = TextureURL;
                    }
                }
                if (_transparency < 0)
                {
                    GH_Number numVal = dict[transparencyTextureId] as GH_Number;
                    if (numVal != null)
                    {
                        // "Opacity" is the inverse of transparency. Example: an opacity of 0.25
                        // gives a transparency of 1.0 - 0.25 = 0.75, while a number under "Texture
                        // transparency URL" is stored as it is.
                        if (transparencyTextureId.StartsWith("Opacity"))
                            _transparency = 1.0 - numVal.Value;
                        else
                            _transparency = numVal.Value;
                    }
                    else
                    {
                        // Falls back to 0, the Reset default, for an empty string, a rejected URL
                        // or a non-number.
                        _transparency = 0;
                    }
                }
            }

            if (dict.ContainsKey("Texture environment URL") && dict["Texture environment URL"] != null)
            {
                GH_String val = dict["Texture environment URL"] as GH_String;
                if (val != null && val.Value != null && val.Value.Length > 0)
                {
                    string TextureURL = val.Value.Trim();
                    if (Utilities.CheckURLValid(TextureURL))
                    {
                        _environmentTextureURL = TextureURL;
                    }
                }
            }

            // A non-boolean value is ignored and flat shading stays off.
            if (dict.ContainsKey("Flat shading") && dict["Flat shading"] != null)
            {
                GH_Boolean val = dict["Flat shading"] as GH_Boolean;
                if (val != null)
                {
                    _FlatShading = val.Value;
                }
            }
        }

        /// <summary>
        /// Returns one of three anonymous shapes; their member names become the JSON keys when the
        /// object is serialized. The environment URL and FlatShading appear in none of them.
        /// </summary>
        public object ToObjectForJSON(bool bUseRhinoMaterial)
        {
            // The 2.0 shape takes priority over bUseRhinoMaterial and writes colour as an [R, G,
            // B, A] array of 0–255 ints; it leaves out rhmaterial and type.
            if (_version == "2.0")
                return new
                {
                    version = "2.0",
                    color = new int[] { color.R, color.G, color.B, color.A },
                    colorTextureURL = bitmapTextureURL,
                    metalness = metalness,
                    metalnessTextureURL = metalnessTextureURL,
                    roughness = roughness,
                    roughnessTextureURL = roughnessTextureURL,
                    bumpTextureURL = bumpTextureURL,
                    normalTextureURL = normalTextureURL,
                    transparency = transparency,
                    transparencyTextureURL = transparencyTextureURL
                };
            else if (bUseRhinoMaterial)
            {
                // Without a stored material, one is derived from the base colour so that this
                // shape can always fill its colour fields.
                DisplayMaterial mat = rhmaterial;
                if(mat == null)
                {
                    mat = new DisplayMaterial(color);
                }
                // Transparency here comes from the DisplayMaterial, not from _transparency.
                return new
                {
                    version = "1.0",
                    ambient = new int[] { mat.Ambient.R, mat.Ambient.G, mat.Ambient.B, mat.Ambient.A },
                    diffuse = new int[] { mat.Diffuse.R, mat.Diffuse.G, mat.Diffuse.B, mat.Diffuse.A },
                    emission = new int[] { mat.Emission.R, mat.Emission.G, mat.Emission.B, mat.Emission.A },
                    specular = new int[] { mat.Specular.R, mat.Specular.G, mat.Specular.B, mat.Specular.A },
                    shine = mat.Shine,
                    transparency = mat.Transparency,
                    bitmapTextureURL = bitmapTextureURL,
                    bumpTextureURL = bumpTextureURL,
                    transparencyTextureURL = transparencyTextureURL
                };
            }
            else
            {
                // The plain 1.0 shape writes only the material type index, base colour and two
                // texture URLs.
                return new
                {
                    version = "1.0",
                    materialType = type,
                    bitmapTextureURL = bitmapTextureURL,
                    bumpTextureURL = bumpTextureURL,
                    color = new int[] { color.R, color.G, color.B, color.A }
                };
            }
        }

        /// <summary>
        /// Set only by Reset and the dictionary constructor; it has no setter.
        /// </summary>
        public string version
        {
            get { return _version; }
        }

        /// <summary>
        /// Settable after construction; since Equals and GetHashCode include it, changing it alters
        /// equality and the hash.
        /// </summary>
        public int type
        {
            get { return _type; }
            set { _type = value; }
        }

        public Color color
        {
            get { return _color; }
        }

        public string bitmapTextureURL
        {
            get { return _bitmapTextureURL; }
        }

        public double metalness
        {
            get { return _metalness; }
        }

        public string metalnessTextureURL
        {
            get { return _metalnessTextureURL; }
        }

        public double roughness
        {
            get { return _roughness; }
        }

        public string roughnessTextureURL
        {
            get { return _roughnessTextureURL; }
        }

        public string bumpTextureURL
        {
            get { return _bumpTextureURL; }
        }

        public string normalTextureURL
        {
            get { return _normalTextureURL; }
        }

        public double transparency
        {
            get { return _transparency; }
        }

        public string transparencyTextureURL
        {
            get { return _transparencyTextureURL; }
        }

        public string environmentTextureURL
        {
            get { return _environmentTextureURL; }
        }

        /// <summary>
        /// May be null; the JSON method and the hash both allow for that.
        /// </summary>
        public DisplayMaterial rhmaterial
        {
            get { return _rhmaterial; }
        }

        /// <summary>
        /// Settable, and included in Equals and GetHashCode like type, but not written by
        /// ToObjectForJSON.
        /// </summary>
        public bool FlatShading
        {
            get { return _FlatShading; }
            set { _FlatShading = value; }
        }
    }
}
