/*
 * Collects form parameters and file parts through chainable Add methods, then turns them into one
 * HttpContent when GetContent is called. Any file present makes the whole body multipart/form-data
 * carrying both files and parameters; otherwise the parameters become a URL-encoded form body. The
 * builder keeps its lists, so each GetContent call builds a new content object over the same file
 * streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Obmevia.Http
{
    public class ContentBuilder
    {
        private readonly RequestParameterCollection _parameters = new RequestParameterCollection();
        private readonly List<RequestFile> _files = new List<RequestFile>();

        public HttpContent GetContent()
        {
            // The file count alone chooses the format: a single file moves every parameter into a
            // multipart part as well.
            if (_files.Count > 0)
                return CreateMultipartFormDataContent(_files, _parameters);

            return GenerateParametersContent(_parameters);
        }

        protected virtual HttpContent CreateMultipartFormDataContent(IEnumerable<RequestFile> files, IEnumerable<RequestParameter> parameters)
        {
            // Format "n" gives 32 hex digits with no hyphens, so each call gets a fresh random
            // boundary.
            var boundary = Guid.NewGuid().ToString("n");
            var content = new MultipartFormDataContent(boundary);
            foreach (var file in files)
            {
                // Part names and file names are wrapped in double quotes before use; a null name
                // stays null and selects a shorter Add overload below.
                var p = file.Name;
                if (p != null)
                    p = $"\"{p}\"";
                var f = file.FileName;
                if (f != null)
                    f = $"\"{f}\"";
                // Disposing the returned content disposes these StreamContent parts and with them
                // the streams taken from the files, including streams handed in by callers.
                var stream = new StreamContent(file.DataStream);
                if (p == null)
                    content.Add(stream);
                else if (f == null)
                    content.Add(stream, p);
                else
                    content.Add(stream, p, f);
            }

            foreach (var parameter in parameters)
            {
                // A parameter with a null value produces no part at all.
                if (parameter.Value == null)
                    continue;
                var p = parameter.Name;
                if (p != null)
                    p = $"\"{p}\"";
                content.Add(new StringContent(parameter.Value), p);
            }

            // The constructor sets a Content-Type with a quoted boundary; it is replaced here,
            // without validation, so the header carries the bare boundary.
            content.Headers.Remove("Content-Type");
            content.Headers.TryAddWithoutValidation("Content-Type", $"multipart/form-data; boundary={boundary}");

            return content;
        }

        protected virtual HttpContent GenerateParametersContent(RequestParameterCollection parameters)
        {
            // With no parameters the body is an empty byte array rather than an empty form.
            if (parameters.Count <= 0)
                return new ByteArrayContent(new byte[] { });
            
            return new FormUrlEncodedContent(parameters.Select(x => new KeyValuePair<string, string>(x.Name!, x.Value!)));
        }

        public RequestParameterCollection Parameters => _parameters;
        public List<RequestFile> Files => _files;

        public ContentBuilder AddParameter(string name, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public ContentBuilder AddParameter(RequestParameter parameter)
        {
            _parameters.Add(parameter);
            return this;
        }

        public ContentBuilder AddParameter(KeyValuePair<string, string> pair)
        {
            _parameters.Add(pair);
            return this;
        }

        /// <summary>
        /// Null is ignored; any other object goes through RequestParameterCollection.Extract and is
        /// added as a sequence of parameters.
        /// </summary>
        public ContentBuilder AddParameters(object? fields)
        {
            if (fields != null)
                AddParameters(RequestParameterCollection.Extract(fields));
            return this;
        }

        public ContentBuilder AddParameters(IEnumerable<RequestParameter>? parameters)
        {
            if (parameters != null)
                _parameters.AddRange(parameters);
            return this;
        }

        public ContentBuilder AddParameters(IEnumerable<KeyValuePair<string, string>>? pairs)
        {
            if (pairs != null)
                _parameters.AddRange(pairs);
            return this;
        }

        public ContentBuilder AddFile(string? name, string? filename, Byte[] fileData)
        {
            // The MemoryStream wraps the given array without copying it, so the bytes sent are
            // whatever the array holds when the content is read.
            _files.Add(new RequestFile()
            {
                Name = name,
                FileName = filename,
                DataStream = new MemoryStream(fileData)
            });
            return this;
        }

        public ContentBuilder AddFile(string? name, string? filename, Stream fileStream)
        {
            _files.Add(new RequestFile()
            {
                Name = name,
                FileName = filename,
                DataStream = fileStream,
            });
            return this;
        }

        public ContentBuilder AddFiles(IEnumerable<RequestFile>? files)
        {
            if (files != null)
                _files.AddRange(files);
            return this;
        }
    }
}
