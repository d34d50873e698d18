/*
 * Holds a label and an optional asynchronous check that resolves to true or false.
 */
using System;
using System.Threading.Tasks;

namespace SyvaRo
{
    public class LoadingStep
    {
        public string? Label { get; set; }
        public Func<Task<bool>>? CheckFunc { get; set; }

        /// <summary>
        /// Stores both arguments as given, without validation; either may be null.
        /// </summary>
        public LoadingStep(string? label, Func<Task<bool>>? checkFunc)
        {
            Label = label;
            CheckFunc = checkFunc;
        }
    }
}
