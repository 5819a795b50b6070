using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>One field of a setup page: its step, caption, default and current value.</summary>
    public class CPLLCIOItem
    {
        public string Step { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public string Default { get; set; } = string.Empty;
        public string Value { get; set; }
        public string Hint { get; set; } = string.Empty;
        public bool Required { get; set; }
        public bool Secret { get; set; }
        public bool IsLink { get; set; }
    }

    public class CPLLCIODefinition
    {
        public List<CPLLCIOItem> Items { get; } = new List<CPLLCIOItem>();
    }

    /// <summary>What a setup page hands the host: its definition.</summary>
    public class CPLLCIOArgs
    {
        public CPLLCIODefinition Definition { get; } = new CPLLCIODefinition();
    }

    /// <summary>
    /// A setup page: its steps and fields, the values the host applied (Inputs), and the errors
    /// tied to fields (Outputs).
    /// </summary>
    public class CPLLCIO
    {
        public const string cLearnMore = "LearnMore";
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public CPLLCIOArgs Args { get; } = new CPLLCIOArgs();
        public DataDrivenConfigurationController ConfigurationController { get; set; }
        readonly Dictionary<string, CPLLCValue> inputs;
        readonly Dictionary<string, string> outputs;
        readonly Dictionary<string, string[]> errorFields = new Dictionary<string, string[]>();
        string step = string.Empty;

        public CPLLCIO(Dictionary<string, CPLLCValue> inputs, Dictionary<string, string> outputs)
        {
            this.inputs = inputs;
            this.outputs = outputs;
        }

        public void addStep(string id)
        {
            onConsole?.Invoke("CPLLCIO.addStep(" + id + ")");
            step = id;
        }

        /// <summary>Adds the step's learn-more link.</summary>
        public void addLM(string url)
        {
            Args.Definition.Items.Add(new CPLLCIOItem { Step = step, Id = cLearnMore, Caption = "Learn more", Default = url, IsLink = true });
        }

        public void addString(string id, string caption, string defaultValue, string hint = "", bool required = false, bool secret = false)
        {
            onConsole?.Invoke("CPLLCIO.addString(" + id + ")");
            Args.Definition.Items.Add(new CPLLCIOItem { Step = step, Id = id, Caption = caption, Default = defaultValue ?? string.Empty, Hint = hint, Required = required, Secret = secret });
        }

        /// <summary>Ties an error to the fields it is shown on.</summary>
        public void errorsOn(string error, params string[] fields)
        {
            errorFields[error] = fields;
        }

        /// <summary>Shows the error on each field tied to it.</summary>
        public void setError(string error)
        {
            onConsole?.Invoke("CPLLCIO.setError(" + error + ")");
            foreach (string field in errorFields.TryGetValue(error, out string[] fields) ? fields : Array.Empty<string>())
                outputs[field] = error;
        }

        /// <summary>The value the host applied, else the field's value on the page.</summary>
        public string getString(string id)
        {
            if (inputs.TryGetValue(id, out CPLLCValue input))
                return input.Value;
            return Args.Definition.Items.FirstOrDefault(item => item.Id == id)?.Value;
        }

        /// <summary>Starts each field that has no value at its default.</summary>
        public static void fillIn(List<CPLLCIOItem> items)
        {
            foreach (CPLLCIOItem item in items.Where(item => item.Value == null))
                item.Value = item.Default;
        }
    }
}
