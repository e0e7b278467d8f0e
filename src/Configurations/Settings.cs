using System;
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Configurations
{
    public class Settings
    {
        public string DefaultLanguage { get; set; }
        /// <summary>
        /// Two-letter codes separated by commas or spaces, for example "en,ru".
        /// </summary>
        public string Languages { get; set; }

        public IEnumerable<string> GetLanguages()
        {
            return Languages.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
