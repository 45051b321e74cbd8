// The platform's part for one request, so that the plug-in can be tried from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsSqlEnvironment;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// TEMPLATE.xml ONPREMISES.xml INPUT.xml [ITEM.xml ...] [name=value ...]: Database=NAME is an
        /// init variable, every other name=value an input variable.
        /// </summary>
        public static void Main(string[] args)
        {
            var factory = new MsSqlFactory();
            var runtime = factory.Runtime();
            runtime.SetSettings(File.ReadAllText(args[0]), File.ReadAllText(args[1]));

            var items = args.Skip(3).Where(a => !a.Contains('=')).Select(File.ReadAllText).ToList();
            var inputVariables = new Dictionary<string, object>();
            var initVariables = new Dictionary<string, object>();
            foreach (var pair in args.Skip(3).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)))
            {
                (pair[0] == "Database" ? initVariables : inputVariables)[pair[0]] = pair[1];
            }

            var deploymentConfigs = new Dictionary<string, IEnumerable<string>>
            {
                { factory.DocumentDeploymentItemConfigBuilders().Single().Name, items }
            };
            Console.WriteLine(runtime.Run(File.ReadAllText(args[2]), deploymentConfigs, inputVariables, initVariables));
        }
    }
}
