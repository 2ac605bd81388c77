using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Rhino;
using Rhino.Geometry;

namespace DalraDor
{
    /// <summary>
    /// Static utility class implementing functions that are used across several
    /// library classes.
    /// </summary>
    static class Utilities
    {
        #region OBJ file I/O
        /// <summary>
        /// Reads a file from disk that contains a mesh in OBJ format.
        /// This function makes no attempt to retrieve material properties.
        /// Adapted from http://rhinocommon.codeplex.com/
        /// </summary>
        /// <param name="m">Mesh for adding the loaded geometry.</param>
        /// <param name="path">Path of the OBJ file.</param>
        public static void LoadObj(this Mesh m, string path)
        {
            // Reads the whole file into memory before parsing.
            LoadObj(m, File.ReadAllLines(path));
        }

        /// <summary>
        /// Disposing the reader also closes the caller's stream. Splitting CRLF text on both
        /// characters yields empty lines, which the parser skips.
        /// </summary>
        public static void LoadObj(this Mesh m, Stream stream)
        {
            using (StreamReader read = new StreamReader(stream))
                LoadObj(m, read.ReadToEnd().Split(Environment.NewLine.ToCharArray()));
        }

        /// <summary>
        /// Only v, vn, vt and f lines are read, and every other statement is skipped. A malformed
        /// line throws ArgumentException, leaving in m whatever was already added.
        /// </summary>
        public static void LoadObj(this Mesh m, IEnumerable<string> data)
        {
            foreach (var token in data)
            {
                // RemoveEmptyEntries tolerates repeated spaces. Tabs are not treated as
                // separators.
                string[] ln = token.Split(new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries);

                if (ln.Length == 0)
                    continue;

                switch (ln[0])
                {
                    case "usemtl":
                        continue;
                    case "mtllib":
                        continue;
                    case "v":
                        // ln still holds the keyword, so 4 means the keyword plus x, y and z.
                        if (ln.Length < 4)
                            throw new ArgumentException("Input array for vertices must be of minimum length 4", "data");

                        double x, y, z;
                        if (!double.TryParse(ln[1], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out x))
                            throw new ArgumentException("Could not parse X parameter as double");
                        if (!double.TryParse(ln[2], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out y))
                            throw new ArgumentException("Could not parse Y parameter as double");
                        if (!double.TryParse(ln[3], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out z))
                            throw new ArgumentException("Could not parse Z parameter as double");

                        m.Vertices.Add(new Point3d(x, y, z));

                        break;
                    case "vn":
                        if (ln.Length < 4)
                            throw new ArgumentException("Input array for vertex normals must be of minimum length 4", "data");

                        if (!double.TryParse(ln[1], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out x))
                            throw new ArgumentException("Could not parse X parameter as double");
                        if (!double.TryParse(ln[2], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out y))
                            throw new ArgumentException("Could not parse Y parameter as double");
                        if (!double.TryParse(ln[3], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out z))
                            throw new ArgumentException("Could not parse Z parameter as double");

                        m.Normals.Add(new Vector3d(x, y, z));

                        break;
                    case "f":
                        if (ln.Length < 4)
                            throw new ArgumentException("Input array for faces must be of minimum length 4", "data");

                        // The keyword is excluded, so this is the number of face corners.
                        int count = (ln.Count() - 1);
                        var v = new int[count];
                        var t = new int[count];
                        var n = new int[count];

                        for (var i = 0; i < count; i++)
                        {
                            // A corner is v, v/vt, v/vt/vn or v//vn. An empty middle field fails
                            // TryParse and leaves t[i] at 0.
                            var d = ln[i + 1].Split(new[] { '/' });
                            int j;

                            if (!int.TryParse(d[0], System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out j))
                                throw new ArgumentException("Could not parse parameter as int");

                            // OBJ indices start at 1, so "f 1 2 3" adds the face 0, 1, 2.
                            v[i] = j - 1;

                            if (d.Count() > 1)
                            {
                                if (int.TryParse(d[1], System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out j))
                                    t[i] = j - 1;

                                if (d.Count() > 2 &&
                                    int.TryParse(d[2], System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out j))
                                    n[i] = j - 1;
                            }
                        }

                        // Triangles and quads are added directly. Larger polygons are fanned from
                        // the first corner, so 5 corners give (0,1,2), (0,2,3) and (0,3,4).
                        if (count == 3)
                            m.Faces.AddFace(v[0], v[1], v[2]);
                        else if (count == 4)
                            m.Faces.AddFace(v[0], v[1], v[2], v[3]);
                        else
                            for (var i = 1; i + 1 < count; i++)
                                m.Faces.AddFace(v[0], v[i], v[i + 1]);

                        break;
                    case "vt":
                        // The keyword plus U and V; an optional third coordinate is ignored.
                        if (ln.Length < 3)
                            throw new ArgumentException("Input array for vertex texture coordinates must be of minimum length 3", "data");

                        double U, V;
                        if (!double.TryParse(ln[1], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out U))
                            throw new ArgumentException("Could not parse U parameter as double");
                        if (!double.TryParse(ln[2], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out V))
                            throw new ArgumentException("Could not parse V parameter as double");

                        m.TextureCoordinates.Add(U, V);

                        break;
                    default:
                        continue;
                }
            }
        }
        #endregion //OBJ file I/O

        #region data retrieval with encoding decoding
        // adapted from http://www.dotnetspider.com/forum/205530-How-Encoding-works.aspx
        // modified to take unicode text file with lower case output
        /// <summary>
        /// Uses stream and content type to decode the data and put it in a string.
        /// </summary>
        /// <param name="responseStream">stream from http request</param>
        /// <param name="content_type">content type from http request</param>
        /// <returns>content read from input stream using content type to determine the encoding type</returns>
        public static string DecodeData(Stream responseStream, string content_type, out string err_msg)
        {
            // Reads the whole response into memory and closes responseStream. The charset comes
            // from the content type if present, otherwise from a "charset=" found in the body.
            // ASCII is the fallback, and a failed lookup is reported through err_msg rather than
            // thrown.
            err_msg = "";

            string cs = null;
            if((content_type != null) && (content_type.Length>0))
            {
                // get the charset at the end of the content type
                int indx=content_type.IndexOf("charset=");
                if(indx!=-1)
                {
                    // 8 is the length of "charset=", so "text/html; charset=utf-8" yields "utf-8".
                    // Everything after it is taken, including any trailing parameters.
                    cs=content_type.Substring(indx+8);
                }
            }
            MemoryStream inputStream = new MemoryStream();
            byte[] buffer = new byte[1024];
            int len = responseStream.Read(buffer, 0, buffer.Length);

            // store response data in MemoryStream
            while (len > 0)
            {
                inputStream.Write(buffer, 0, len);
                len = responseStream.Read(buffer, 0, buffer.Length);
            }

            responseStream.Close();
    
            // need to look in data of the output from responseStream since content_type is missing charset
            if(cs == null)
            {
                var outstream = inputStream;
                outstream.Seek(0, SeekOrigin.Begin);
                // The body is read as ASCII only to find the declaration; the real decode happens
                // after the encoding is chosen.
                string data = (new StreamReader(outstream, System.Text.Encoding.ASCII)).ReadToEnd();
                if(data != null)
                {
                    int indx = data.IndexOf("charset=");
                    int nexttag = -1;
                    if(indx!=-1)
                    {
                        // Math.Min keeps the search start inside the string when "charset=" ends
                        // the data. The substring runs through the closing quote and is then
                        // trimmed, so charset="utf-8" and charset=utf-8"> both give utf-8.
                        nexttag = data.IndexOf("\"", Math.Min(indx + 9, data.Length));
                        if (nexttag != -1)
                        {
                            int start = indx + 8;
                            cs = data.Substring(start, nexttag - start + 1);
                            cs = cs.Trim(new char [] {'>', '\"'});
                        }

                    }
                }
            }

           Encoding encoding = null;

            if(cs==null)
            {
                encoding = System.Text.Encoding.ASCII;
            }
            else
            {
                try
                {
                    encoding = System.Text.Encoding.GetEncoding(cs);
                }
                catch(Exception e)
                {
                    err_msg = "Exception in GetEncoding for " + cs + ", defaulting to ASCII: " + e.ToString();
                    encoding = System.Text.Encoding.ASCII;
                }
            }
            // rewind stream to beginning so we can read it
            inputStream.Seek(0, SeekOrigin.Begin);

            string actual_data = (new StreamReader(inputStream, encoding)).ReadToEnd();
   
            // lower case so we can string compare without worrying about case
            return actual_data.ToLower();           
        }        
        #endregion //data retrieval with encoding decoding


        #region hash generation
        /// <summary>
        /// Generates a hash code from a string using MD5. It is not used for
        /// security purposes, only to map inputs to keys with few collisions.
        /// </summary>
        /// <param name="input">string to be hashed</param>
        /// <returns>md5 hash of input string (as a string)</returns>
        public static string CalculateMD5Hash(string input)
        {
            // calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            // UTF-8 bytes make the same text hash the same on every machine. "x2" turns the 16
            // bytes into 32 lowercase hex characters.
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
 
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
        #endregion //hash generation

        #region time
        /// <summary>
        /// Round-trip output keeps only its digits: YYYYMMDDHHMMSS followed by seven fraction
        /// digits, 21 in all. Truncating to 17 leaves milliseconds. For local times, the zone
        /// offset digits are cut off as well.
        /// </summary>
        public static string TimeStringISO8601numeric(DateTime d)
        {
            //convert time format from ISO8601 to something alphanumeric without any
            // weird characters.  The format is meant to sort alphabetically.
            // Standard ISO8601, e.g., for the roundtrip format would be YYYY-MM-DDTHH:MM:SS.SSSSSSSZ, where the Z is there for a time in UTC
            string str = System.Text.RegularExpressions.Regex.Replace(d.ToString("o"), "[^0-9]", "");

            // there are 7 digits after seconds, truncate that to 3
            if (str.Length > 17)
            {
                str = str.Substring(0, 17); //exclude last 4 digits to get up to 3 digits of seconds
            }
            return str;
        }

        /// <summary>
        /// Utility function to return time in special ISO8601 format rendered
        /// without any weird characters, and also without any machine
        /// or timezone dependencies (backends don't have to be in same
        /// time zone as the servers).  It is intended to sort alphabetically like YYYYMMDD
        /// </summary>
        /// <returns>Textual string representing current UTC time.</returns>
        public static string TimeStringNow()
        {
            return TimeStringISO8601numeric(DateTime.UtcNow);
        }
  
        /// <summary>
        /// Convert string like 20130526235045.142 to DateTime
        /// </summary>
        /// <param name="iso8601str">string in a special form of ISO8601 meant to sort numerically and with out any weird characters: YYYYMMDDHHMMSS.SSS</param>
        /// <returns>DateTime value</returns>
        public static DateTime DateTimeFromISO8601numericString(string iso8601str)
        {
            try
            {
                // we are just copying in the digits into the proper DateTime fields
                int year = System.Convert.ToInt32(iso8601str.Substring(0, 4));
                int month = System.Convert.ToInt32(iso8601str.Substring(4, 2));
                int day = System.Convert.ToInt32(iso8601str.Substring(6, 2));
                int hour = System.Convert.ToInt32(iso8601str.Substring(8, 2));
                int min = System.Convert.ToInt32(iso8601str.Substring(10, 2));
                int sec = System.Convert.ToInt32(iso8601str.Substring(12, 2));

                int ms = 0;
                // the 14 here is because first 14 characters are YYYYMMDDHHMMSS.
                int msstart = 14;
                // Shifts the millisecond start past the dot, so "...SS.fff" and "...SSfff" both
                // parse.
                if(iso8601str.Length > 14 && iso8601str[14] == '.')
                    msstart++;
                // there may be no ms given, so check this 
                if (iso8601str.Length >= (msstart + 3))
                    ms = System.Convert.ToInt32(iso8601str.Substring(msstart, 3));

                return new DateTime(year, month, day, hour, min, sec, ms, DateTimeKind.Utc);
            }
            catch(Exception e)
            {
                RhinoApp.WriteLine("Exception converting ISO8601 numeric string to DateTime: " + iso8601str + ": " + e.ToString());
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// We ise this to get number of milliseconds since unix epoch as iso format didn't
        /// sort properly in javascript.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static long ToUnixTime(DateTime time)
        {
            // Subtraction ignores DateTimeKind, so pass a UTC time; a local time would be shifted
            // by its zone offset.
            return (long) time.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static DateTime FromUnixTime(long msSinceEpoch)
        {
            // The result has DateTimeKind.Unspecified, even when the milliseconds came from
            // ToUnixTime.
            return new DateTime(1970, 1, 1) + new TimeSpan(msSinceEpoch * TimeSpan.TicksPerMillisecond);
        }
        #endregion  //time

        /// <summary>
        /// Null means not yet checked. Once set, the result is kept for the life of the process.
        /// </summary>
        static bool? _bIsRunningOnEC2 = null;

        /// <summary>
        /// Assume if a machine can look up the special AWS address instance-data.ec2.internal, then
        /// it is running on AWS and can access in-memory caches.
        /// </summary>
        /// <returns>true iff running on AWS</returns>
        public static bool? RunningOnEC2()
        {
            if (_bIsRunningOnEC2 != null)
                return _bIsRunningOnEC2;

            try
            {
                // Any DNS failure counts as not running on EC2. The lookup happens only once
                // because of the cache.
                if (Dns.GetHostAddresses("instance-data.ec2.internal").Length > 0)
                    _bIsRunningOnEC2 = true;
                else
                    _bIsRunningOnEC2 = false;
            }
            catch
            {
                _bIsRunningOnEC2 = false;
            }

            return _bIsRunningOnEC2;
        }

        #region numerical
        public static bool IsPowerOfTwo(int x)
        {
            // x & (x - 1) clears the lowest set bit: 8 & 7 is 0, so 8 passes, while 6 & 5 is 4.
            // int.MinValue also passes, since only its sign bit is set.
            return (x != 0) && ((x & (x - 1)) == 0);
        }

        public static bool IsNumeric(this object x) 
        {
            return x != null && IsNumeric(x.GetType()); 
        }

        // http://stackoverflow.com/questions/5335083/template-typename-accepting-only-numeric-types-c-sharp
        public static bool IsNumeric(Type type) 
        {
            return IsNumeric(type, Type.GetTypeCode(type));
        }

        public static bool IsNumeric(Type type, TypeCode typeCode) 
        {
            // Decimal is not a primitive and is therefore checked on its own. Bool and char are
            // primitives but not numbers. IntPtr and UIntPtr report TypeCode.Object and are
            // excluded.
            return typeCode == TypeCode.Decimal
                || (type.IsPrimitive
                        && typeCode != TypeCode.Object
                        && typeCode != TypeCode.Boolean
                        && typeCode != TypeCode.Char);
        }
        #endregion //numerical

        #region URI and path
        public static bool CheckURLValid(string source)
        {
            Uri uriResult;
            // Only absolute http or https URLs pass. Relative paths, file paths, s3 addresses and
            // null all return false.
            return Uri.TryCreate(source, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        public static bool CheckURLValidS3(string source)
        {
            Uri uriResult;
            return Uri.TryCreate(source, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme.ToLower() == "s3");
        }
        #endregion // URI and path
    }
}
