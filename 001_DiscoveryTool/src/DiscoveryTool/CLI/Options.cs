/*
 * Declares the command-line switches for the CommandLine library and builds help text from them.
 * Program fills one instance through the parser, then checks the delay range and resolves the
 * output path itself.
 */
using CommandLine;
using CommandLine.Text;

namespace DiscoveryTool.CLI
{
    class Options
    {
        [Option('n', "noregistry", HelpText = "Prevent writing to registry. By default data is saved to registry.")]
        public bool DontWriteRegistry { get; set; }
        [Option('c', "noconsole", HelpText = "Prevent output to console.")]
        public bool Noconsole { get; set; }
        [Option('d', "delay", HelpText = "Optional delay in seconds before system is analyzed. Default is 8 secs. Valid range [0..600] secs.")]
        public int DelayInSecs { get; set; }
        /// <summary>
        /// The default ".\\" acts as a sentinel. Program compares against it to detect that -p was
        /// not given.
        /// </summary>
        [Option('p', "filepath", HelpText = "Optional directory where to save the xml output files. Default is current directory.")]
        public string FilePath { get; set; } = ".\\";
    
        public string GetUsage()
        {
            // Parsing an empty argument array gives a result that HelpText.AutoBuild turns into
            // the usage text.
            var result = new Parser().ParseArguments<Options>(new string[0]);
            return HelpText.AutoBuild(result,
              (HelpText current) => HelpText.DefaultParsingErrorsHandler(result, current), example => example);
        }
    }
}
