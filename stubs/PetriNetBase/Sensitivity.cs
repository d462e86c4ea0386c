// Stand-in for the host program's net model (the net editor): the net's parameters and their value sets.
// Written from the analysis library's callers. Read and written with XmlSerializer.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PetriNetBase.Sensitivity
{
    /// <summary>A variable that rate and reward expressions may use.</summary>
    public class SensitivityNetParameter
    {
        public string Name { get; set; }

        public double DefaultValue { get; set; }
    }

    [XmlRoot("SensitivityNetParameters")]
    public class SensitivityNetParameterCollection : List<SensitivityNetParameter>
    {
        /// <summary>A new dictionary on every call; a repeated name throws.</summary>
        public Dictionary<string, double> GetDefaultValues() => this.ToDictionary(p => p.Name, p => p.DefaultValue);
    }

    public class SensitivityParameterValue
    {
        public string ParameterName { get; set; }

        public double ParameterValue { get; set; }
    }

    /// <summary>A named set of parameter values.</summary>
    public class SensitivityConfiguration
    {
        public SensitivityConfiguration()
        {
        }

        public SensitivityConfiguration(IDictionary<string, double> values)
        {
            ParameterValues = values.Select(v => new SensitivityParameterValue { ParameterName = v.Key, ParameterValue = v.Value }).ToList();
        }

        public string Name { get; set; }

        [XmlArrayItem("Parameter")]
        public List<SensitivityParameterValue> ParameterValues { get; set; } = new List<SensitivityParameterValue>();

        /// <summary>Gets a value (KeyNotFoundException if absent); sets or adds one.</summary>
        public double this[string parameterName]
        {
            get => Find(parameterName)?.ParameterValue ?? throw new KeyNotFoundException("No value for parameter '" + parameterName + "'.");
            set
            {
                SensitivityParameterValue entry = Find(parameterName);
                if (entry == null)
                {
                    ParameterValues.Add(new SensitivityParameterValue { ParameterName = parameterName, ParameterValue = value });
                }
                else
                {
                    entry.ParameterValue = value;
                }
            }
        }

        /// <summary>A new dictionary on every call; a repeated name throws.</summary>
        public Dictionary<string, double> GetValues() => ParameterValues.ToDictionary(p => p.ParameterName, p => p.ParameterValue);

        private SensitivityParameterValue Find(string parameterName) => ParameterValues.Find(p => p.ParameterName == parameterName);
    }

    [XmlRoot("SensitivityConfigurations")]
    public class SensitivityConfigurationCollection : List<SensitivityConfiguration>
    {
    }
}
