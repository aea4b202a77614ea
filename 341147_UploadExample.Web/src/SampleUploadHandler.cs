/*
 * Receives uploaded file chunks over HTTP and writes each one into a file under a target folder,
 * at the byte offset the client sends. It answers with a JSON list of key/value pairs.
 * ProcessRequest reads settings from the form and validates them, then either writes chunks
 * through ProcessStream or deletes the file on cancel. SendResponse runs after the try block, so a
 * response is written even when processing throws. Form lookups and result keys share
 * currentFileID: while it is set, keys carry the ID and an underscore as a prefix, so several
 * files in one request keep separate settings and results.
 */
namespace _341147_UploadExample.Web
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Web;
    using System.Web.SessionState;

    /// <summary>
    /// Instance fields hold per-request state, which is why IsReusable returns false.
    /// </summary>
    public class SampleUploadHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// -1 means no file ID is active, so GetQueryParameter and AddReturnFileParam use bare
        /// keys; ProcessRequest sets it to 0 before any lookup.
        /// </summary>
        private int currentFileID = -1;

        /// <summary>
        /// Accumulates every pair that SendResponse serializes; keys are upserted, so a later write
        /// for the same key replaces the earlier value.
        /// </summary>
        private Dictionary<string, object> result = new Dictionary<string, object>();

        public virtual string TargetFolder { get; set; }

        public virtual string TargetPhysicalFolder { get; set; }

        public virtual bool OverwriteExistingFiles { get; set; }

        public virtual Dictionary<string, object> Result
        {
            get
            {
                return this.result;
            }
        }

        public HttpContext Context { get; set; }

        public HttpRequest Request { get; set; }

        /// <summary>
        /// False keeps ASP.NET from reusing this instance for another request, so the result
        /// dictionary and file ID never carry over.
        /// </summary>
        public virtual bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Stored under an unprefixed key, unlike per-file results; the getter returns null when no
        /// tag has been set.
        /// </summary>
        protected string ResultChunkTag
        {
            get
            {
                return this.Result.ContainsKey("RadUAG_chunkTag") ? this.Result["RadUAG_chunkTag"].ToString() : null;
            }

            set
            {
                this.AddReturnParam("RadUAG_chunkTag", value);
            }
        }

        /// <summary>
        /// Read through GetQueryParameter, so a value prefixed with the current file ID wins over
        /// the bare form value.
        /// </summary>
        protected string FormChunkTag
        {
            get
            {
                return this.GetQueryParameter("RadUAG_chunkTag");
            }
        }

        public virtual void ProcessRequest(HttpContext context)
        {
            try
            {
                Debug.WriteLine("request received");
                // With the ID at 0, each setting below is first looked up as "0_" plus its key,
                // then as the bare key.
                this.currentFileID = 0;
                this.Context = context;
                this.Request = this.Context.Request;

                this.Initialize();

                this.TargetFolder = this.GetQueryParameter("RadUAG_targetFolder");
                this.TargetPhysicalFolder = this.GetQueryParameter("RadUAG_targetPhysicalFolder");
                this.OverwriteExistingFiles = this.IsBooleanParamTrue("RadUAG_overwriteExistingFiles");

                // Validation uses the file name found for ID 0; an empty name ends the request
                // with success false and an explanatory message.
                if (!this.IsValidRequest())
                {
                    this.InvalidRequest();
                }
                else
                {
                    // A cancel flag skips all writing and deletes the partial file instead.
                    if (!this.IsBooleanParamTrue("RadUAG_cancel"))
                    {
                        this.ProcessStream();
                    }
                    else
                    {
                        this.CancelRequest();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the whole request failed through an unprefixed success flag
                // and adds its message.
                this.InvalidRequest();
                this.AddReturnParam("RadUAG_message", ex.Message);
            }

            this.SendResponse();
        }

        public virtual void Initialize()
        {
        }

        public virtual bool IsValidRequest()
        {
            string fileName = this.GetFileName();
            if (string.IsNullOrEmpty(fileName))
            {
                this.AddReturnParam("RadUAG_message", "Empty file name");
                return false;
            }

            return true;
        }

        public virtual void InvalidRequest()
        {
            this.AddReturnParam("RadUAG_success", false);
        }

        /// <summary>
        /// Each posted file is handled in turn with currentFileID set for it, so every form lookup
        /// and result key inside the loop is specific to that file.
        /// </summary>
        public virtual void ProcessStream()
        {
            this.currentFileID = 0;
            for (int i = 0; i < this.Request.Files.Count; i++)
            {
                HttpPostedFile postedFile = this.Request.Files[i];

                this.currentFileID = i;
                // The posted file's name is parsed as the numeric file ID; when it is not a
                // number, TryParse sets the ID to 0, replacing the loop index.
                Int32.TryParse(postedFile.FileName, out this.currentFileID);
                var fileName = this.GetFileName();
                var filePath = this.GetFilePath(fileName);
                this.AddReturnFileParam("RadUAG_finalFileRequest", this.IsFinalFileRequest());

                // Byte offset of this chunk in the target file; a missing value converts to 0, so
                // the chunk is written at the start.
                long position = Convert.ToInt64(this.GetQueryParameter("RadUAG_position"));
                bool success = false;
                try
                {
                    if (this.InitializeChunkStorage(filePath))
                    {
                        // The buffer takes the larger of the declared length and the stream
                        // length, with at least one byte so an empty part still gets an array;
                        // Read may return fewer bytes, and only that count is saved.
                        int buflength = Math.Max(postedFile.ContentLength, (int)postedFile.InputStream.Length);
                        byte[] buffer = new byte[Math.Max(1, buflength)];
                        buflength = postedFile.InputStream.Read(buffer, 0, buflength);
                        int savedBytes = 0;
                        success = this.SaveChunkData(filePath, position, buffer, buflength, out savedBytes);
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    this.AddReturnFileParam("RadUAG_message", string.Format("Cannot save the file: [{0}]", ex.Message));
                }

                // Feedback runs even when storage failed, so every posted file gets a success
                // flag.
                this.SendFeedback(success, fileName, filePath);
            }
        }

        /// <summary>
        /// Adds the per-file success flag; the file name and associated data are added only when
        /// the client marks this chunk as the file's last.
        /// </summary>
        public virtual void SendFeedback(bool success, string fileName, string fileIdent)
        {
            this.AddReturnFileParam("RadUAG_success", success);
            if (this.IsFinalFileRequest())
            {
                this.AddReturnFileParam("RadUAG_fileName", fileName);
                var data = string.Empty;
                var associatedData = this.GetAssociatedData();
                if (associatedData.Count > 0)
                {
                    foreach (var key in associatedData.Keys)
                    {
                        var value = associatedData[key];
                        if (value == null)
                        {
                            value = "null";
                        }

                        // Each value is quoted with backslashes doubled and a null becomes the
                        // quoted text null, so {"a": 5} yields {"Key":"a","Value":"5"}.
                        value = "\"" + value.ToString().Replace("\\", "\\\\") + "\"";
                        data += "{" + string.Format("\"Key\":\"{0}\",\"Value\":{1}", key, value) + "},";
                    }

                    data = data.TrimEnd(',');
                }

                // With data the string starts with {, so SendResponse emits it as a raw JSON
                // array; with none it is empty and is sent as "".
                this.AddReturnFileParam("RadUAG_associatedData", data);
            }
        }

        /// <summary>
        /// Override point for extra pairs returned with a finished file.
        /// </summary>
        public virtual Dictionary<string, object> GetAssociatedData()
        {
            // return an empty set in the default implementation
            return new Dictionary<string, object>();
        }

        public virtual bool IsNewFileRequest()
        {
            return this.IsBooleanParamTrue("RadUAG_newFileRequest");
        }

        public virtual bool IsFinalFileRequest()
        {
            return this.IsBooleanParamTrue("RadUAG_finalFileRequest");
        }

        public virtual bool IsFinalUploadRequest()
        {
            return this.IsBooleanParamTrue("RadUAG_finalUploadRequest");
        }

        /// <summary>
        /// Removes the partially written file named in the form; a file that does not exist,
        /// including a null path, counts as success.
        /// </summary>
        public virtual void CancelRequest()
        {
            var path = this.GetFilePath();
            var ok = this.RemoveFile(path);
            this.AddReturnParam("RadUAG_success", ok);
        }

        /// <summary>
        /// Returns true when the file is deleted or was never there. An IOException, such as the
        /// file being held open, is retried every 333 ms for up to 25 seconds.
        /// DirectoryNotFoundException derives from IOException, so its catch comes first to fail at
        /// once instead of retrying. Any failure becomes a per-file message and returns false.
        /// </summary>
        public virtual bool RemoveFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    DateTime timeout = DateTime.Now;
                    while (true)
                    {
                        try
                        {
                            File.Delete(filePath);
                            return true;
                        }
                        catch (DirectoryNotFoundException ex)
                        {
                            throw ex;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            throw ex;
                        }
                        catch (IOException ex)
                        {
                            if (DateTime.Now - timeout < TimeSpan.FromSeconds(25d))
                            {
                                Thread.Sleep(333);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    } 
                }
            }
            catch (Exception ex)
            {
                this.AddReturnFileParam("RadUAG_message", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefers the per-file form field and falls back to the bare one: with ID 2 and key
        /// RadUAG_position it reads "2_RadUAG_position", then "RadUAG_position".
        /// </summary>
        public virtual string GetQueryParameter(string key)
        {
            string val = null;
            if (this.currentFileID >= 0)
            {
                val = this.Request.Form[this.currentFileID.ToString() + "_" + key];
            }

            if (val == null)
            {
                val = this.Request.Form[key];
            }

            return val;
        }

        public virtual string GetFileName()
        {
            return this.GetQueryParameter("RadUAG_fileName");
        }

        public virtual string GetFilePath()
        {
            var fileName = this.GetFileName();
            return this.GetFilePath(fileName);
        }

        /// <summary>
        /// Path.GetFileName drops any directory part the client sent, so "sub\a.txt" becomes
        /// "a.txt" inside the target folder; null results when the name is empty or no folder
        /// resolves.
        /// </summary>
        public virtual string GetFilePath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var path = this.GetTargetFolder();
            if (path == null)
            {
                return null;
            }

            return Path.Combine(path, Path.GetFileName(fileName));
        }

        /// <summary>
        /// A physical folder from the form takes precedence over the virtual TargetFolder, which is
        /// mapped through the server.
        /// </summary>
        public virtual string GetTargetFolder()
        {
            string path = this.TargetPhysicalFolder;

            if (!string.IsNullOrEmpty(path))
            {
                // the request names this folder: keep it inside the application's folder
                string root = Path.GetFullPath(this.Request.PhysicalApplicationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Relative names resolve against the application root, and Path.Combine returns an
                // absolute request unchanged, so both are normalized before the check.
                path = Path.GetFullPath(Path.Combine(root, path));
                return (path + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal) ? path : null;
            }

            path = null;
            try
            {
                // A mapping failure is recorded as a per-file message and leaves the folder null,
                // which callers treat as no target.
                path = this.Context.Server.MapPath(this.TargetFolder);
            }
            catch (HttpException ex)
            {
                this.AddReturnFileParam("RadUAG_message", ex.Message);
            }
            return path;
        }

        /// <summary>
        /// Fails with a per-file message when no folder resolves, or when a new upload would
        /// replace an existing file without overwrite permission.
        /// </summary>
        public virtual bool InitializeChunkStorage(string filePath)
        {
            bool success = true;

            try
            {
                string path = this.GetTargetFolder();
                if (path == null)
                {
                    throw new Exception("Error finding target folder.");
                }

                // Only the first chunk of a file clears an existing file; later chunks write into
                // it at their offsets.
                if (this.IsNewFileRequest() && File.Exists(filePath))
                {
                    if (!this.OverwriteExistingFiles)
                    {
                        throw new Exception(string.Format("File already exists: [{0}]", filePath));
                    }

                    success = this.RemoveFile(filePath);
                }
            }
            catch (Exception ex)
            {
                this.AddReturnFileParam("RadUAG_message", string.Format("Cannot save the file: [{0}]", ex.Message));
                return false;
            }

            return success;
        }

        public virtual bool SaveChunkData(string filePath, long position, byte[] buffer, int contentLength, out int savedBytes)
        {
            savedBytes = 0;
            bool success = false;
            FileStream fs = null;

            try
            {
                // File.OpenWrite creates the file or opens it without truncating, so bytes beyond
                // this chunk stay; this is why a new upload removes an old file first.
                fs = this.OpenTargetFile(filePath);
                fs.Position = position;
                fs.Write(buffer, 0, contentLength);
                savedBytes = contentLength;
                success = true;
            }
            catch (Exception ex)
            {
                // -1 tells the caller that nothing was saved.
                savedBytes = -1;
                this.AddReturnFileParam("RadUAG_message", string.Format("Cannot save the file: [{0}]", ex.Message));
            }
            finally
            {
                if (fs != null)
                {
                    // close the file
                    fs.Close();
                    fs.Dispose();
                }
            }

            return success;
        }

        public void AddReturnParam(string key, object value)
        {
            if (this.Result.ContainsKey(key))
            {
                this.Result[key] = value;
            }
            else
            {
                this.Result.Add(key, value);
            }
        }

        /// <summary>
        /// Prefixes the key with the active file ID, so success for file 2 is stored as
        /// "2_RadUAG_success".
        /// </summary>
        public void AddReturnFileParam(string key, object value)
        {
            if (this.currentFileID >= 0)
            {
                key = this.currentFileID.ToString() + "_" + key;
            }

            this.AddReturnParam(key, value);
        }

        /// <summary>
        /// Serializes Result as {"JSONData":[...]} with one Key/Value object per entry, in
        /// dictionary enumeration order; for example {"0_RadUAG_success": true} gives
        /// {"JSONData":[{"Key":"0_RadUAG_success","Value":true}]}.
        /// </summary>
        public void SendResponse()
        {
            HttpResponse response = this.Context.Response;

            string data = string.Empty;
            foreach (var key in this.Result.Keys)
            {
                string val;
                if (this.Result[key] is bool)
                {
                    val = (bool)this.Result[key] ? "true" : "false";
                }
                else
                {
                    // ToString is called on each non-bool value, so every stored value must be
                    // non-null.
                    string content = this.Result[key].ToString().Replace("\\", "\\\\");
                    // Text starting with { is taken as ready-made JSON objects, such as associated
                    // data, and is wrapped in brackets without quoting.
                    if (content.IndexOf("{") == 0)
                    {
                        val = "[" + content + "]";
                    }
                    else
                    {
                        val = "\"" + content.Replace("\"", "\\\"") + "\"";
                    }
                }

                data += "{" + string.Format("\"Key\":\"{0}\",\"Value\":{1}", key, val) + "},";
            }

            // Drops the comma after the last entry; an empty Result produces an empty array.
            data = data.TrimEnd(',');
            data = "{\"JSONData\":[" + data + "]}";
            Debug.WriteLine(data);

            response.Write(data);
        }

        /// <summary>
        /// Case-insensitive match on "true"; a missing field counts as false.
        /// </summary>
        protected virtual bool IsBooleanParamTrue(string paramName)
        {
            string param = this.GetQueryParameter(paramName);
            return param != null && param.Equals("True", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Opens with the same rule as RemoveFile: IOException is retried every 333 ms for 25
        /// seconds, while directory and access errors are rethrown at once.
        /// </summary>
        protected FileStream OpenTargetFile(string filePath)
        {
            DateTime timeout = DateTime.Now;

            while (true)
            {
                try
                {
                    return File.OpenWrite(filePath);
                }
                catch (DirectoryNotFoundException ex)
                {
                    throw ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw ex;
                }
                catch (IOException ex)
                {
                    if (DateTime.Now - timeout < TimeSpan.FromSeconds(25d))
                    {
                        Thread.Sleep(333);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
