// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): the command line. AutoCAD can't
// run here; the editor writes its messages and prompts to the output the host gives and reads the
// answers, a line each, from its input.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Cancel = -5002,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = "")
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0)
            : base(status)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public sealed class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed class KeywordCollection : Collection<string>
    {
        public string Default { get; set; } = string.Empty;
    }

    public sealed class PromptKeywordOptions
    {
        public PromptKeywordOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public sealed class Editor
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        internal Editor(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        /// <summary>The ids that the last SetImpliedSelection selected; the host clears it before a command.</summary>
        public ObjectId[]? ImpliedSelection { get; set; }

        public void WriteMessage(string message, params object[] parameter)
            => output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>
        /// Only stores the array for ImpliedSelection to return; in AutoCAD the call sets the
        /// drawing's pickfirst selection, which the next command can take up.
        /// </summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects) => ImpliedSelection = selectedObjects;

        /// <summary>An empty line takes the default where one is used; a refused value is asked again; end of input cancels.</summary>
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                output.Write(options.Message + (options.UseDefaultValue ? " <" + options.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">: " : ": "));
                string? line = input.ReadLine()?.Trim();
                if (line == null)
                    return new PromptDoubleResult(PromptStatus.Cancel);
                if (line.Length == 0 && options.UseDefaultValue)
                    return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    output.WriteLine("Requires a number.");
                else if (value < 0 && !options.AllowNegative)
                    output.WriteLine("Value must not be negative.");
                else if (value == 0 && !options.AllowZero)
                    output.WriteLine("Value must not be zero.");
                else
                    return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }

        /// <summary>A keyword matches ignoring case; an empty line takes the default, else gives None where allowed; end of input cancels.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string defaultText = options.Keywords.Default.Length > 0 ? " <" + options.Keywords.Default + ">" : string.Empty;
                output.Write(options.Message + " [" + string.Join("/", options.Keywords) + "]" + defaultText + ": ");
                string? line = input.ReadLine()?.Trim();
                if (line == null)
                    return new PromptResult(PromptStatus.Cancel);
                if (line.Length == 0 && options.Keywords.Default.Length > 0)
                    return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                if (line.Length == 0 && options.AllowNone)
                    return new PromptResult(PromptStatus.None);
                // Only a whole keyword matches here, ignoring case; AutoCAD also accepts a
                // keyword's abbreviation, the capital letters in it.
                string? keyword = options.Keywords.FirstOrDefault(k => string.Equals(k, line, StringComparison.OrdinalIgnoreCase));
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword);
                output.WriteLine("Invalid option keyword.");
            }
        }
    }
}
