// Does the scheduler's part: sets the saved parameters, shows the dropdowns' options and runs the task. Run it in example/, the sample site's root.
using System;
using System.Collections;
using System.Globalization;
using Dynamicweb.DataIntegration.ScheduledTaskAddIns.ImportDataWithPaging;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var task = new ImportDataWithPagingScheduledTask();
            foreach (var argument in args)
            {
                // Splitting at the first '=' only keeps any '=' in the value, so
                // RequestXml=<GetEcomData Qty="2" /> sets the whole element.
                var parts = argument.Split('=', 2);
                var property = task.GetType().GetProperty(parts[0]);
                // Invariant culture makes "PageSize=2" or "Reimport=true" convert the same on any
                // machine.
                property.SetValue(task, Convert.ChangeType(parts[1], property.PropertyType, CultureInfo.InvariantCulture));
            }

            foreach (var dropdown in new[] { "Import activity", "Preconfigured endpoint" })
            {
                Console.WriteLine(dropdown + ":");
                foreach (DictionaryEntry option in task.GetOptions(dropdown))
                {
                    Console.WriteLine($"  {option.Key} = {option.Value}");
                }
            }

            Console.WriteLine("Run() returned " + task.Run());
        }
    }
}
