using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeRa.lmuDataPlugin
{
    /// <summary>
    /// Hypercar models as SimHub names LMU's car models, and the anti-sway labels of the cars whose
    /// settings are not shown as the generic Detached, P1 .. PN list.
    /// </summary>
    public static class TeamMappings
    {
        public static readonly List<string> LMU_LMDH = new List<string>
        {
            "Acura ARX-06", "Alpine A424", "BMW M Hybrid V8", "Cadillac V-Series.R", "Lamborghini SC63", "Porsche 963"
        };

        public static readonly List<string> LMU_LMH = new List<string>
        {
            "Ferrari 499P", "Isotta Fraschini Tipo6-C", "Peugeot 9X8", "Peugeot 9X8 2024", "Toyota GR010"
        };

        public static readonly List<string> LMU_LMH_NOHYBRID = new List<string>
        {
            "Aston Martin Valkyrie AMR-LMH", "Glickenhaus SCG 007", "Vanwall Vandervell 680"
        };

        // Car model -> label per anti-sway setting index. Every hypercar known so far uses the
        // generic list, so none is listed yet.
        public static readonly Dictionary<string, List<string>> FrontARBMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public static readonly Dictionary<string, List<string>> RearARBMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public static List<string> GetOrDefault(Dictionary<string, List<string>> map, string carModel, List<string> defaultValue) =>
            carModel != null && map.TryGetValue(carModel, out var labels) ? labels : defaultValue;

        public static bool Contains(List<string> models, string carModel) =>
            models.Any(m => string.Equals(m, carModel, StringComparison.OrdinalIgnoreCase));
    }
}
