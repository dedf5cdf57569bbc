/*
 * Checks the task's entry points without an ERP: Run and GetOptions are called directly, and the
 * private ExecuteJob, IsExportDone, GetResponseHash and ImportData through SiteTest.Call. Four of
 * the tests feed Page, a fixed response with one EcomProducts table of two rows and a non-empty
 * batchId. The ExecuteJob tests write the activity file, build a stub Job from it and then read
 * both the written source file and the job log, where the stub Job records the rows it read from
 * each table.
 */
using System;
using System.Collections;
using System.IO;
using Dynamicweb.DataIntegration.Integration;
using Xunit;

namespace ImportDataWithPaging.Tests
{
    public class TaskTests : SiteTest
    {
        /// <summary>
        /// The XML declaration is part of the text, so the file ExecuteJob writes can be compared
        /// with it whole.
        /// </summary>
        private const string Page = "<?xml version=\"1.0\" encoding=\"utf-8\"?><tables batchId=\"5f0c4b8e-3c1a-4d7e-9a51-1b2c3d4e5f60\"><table tableName=\"EcomProducts\"><item>P1</item><item>P2</item></table></tables>";

        /// <summary>
        /// The stub Job logs to /Files/System/Log/DataIntegration/ plus the log name it was given,
        /// so a Job built with Products.log writes here.
        /// </summary>
        private string JobLogPath => Path.Combine(Site, "Files/System/Log/DataIntegration/Products.log");

        [Fact]
        public void RunStopsAtTheLicenceCheck()
        {
            WriteSite();
            Task.ImportActivity = "Products";

            // The stub licence check always throws. Run is expected to catch it and return false,
            // mail the message as an error (the stub logs mail as 'Mail (Error): ...') and log the
            // failed result.
            Assert.False(Task.Run());
            Assert.Contains("Mail (Error): The Data Integration licence is refused.", TaskLog);
            Assert.Contains("Task result: failed", TaskLog);
        }

        [Fact]
        public void GetOptionsListsActivitiesAndEndpoints()
        {
            WriteSite();
            WriteEndpoints("http://localhost/");

            // GetActivitiesList gives the jobs folder's XML file names without extension, so the
            // activity written by WriteSite shows as Products, both as key and as value.
            Assert.Equal("Products", Task.GetOptions("Import activity")["Products"]);
            var endpoints = Task.GetOptions("Preconfigured endpoint");
            // The keys are endpoint ids as text and the values their names, from the two endpoints
            // that WriteEndpoints writes.
            Assert.Equal(new Hashtable { ["1"] = "ERP", ["2"] = "Codeunit" }, endpoints);
        }

        [Fact]
        public void ExecuteJobWritesThePageAndRunsTheActivity()
        {
            WriteSite();

            // With false as the third argument, the page is expected to be written as it is to
            // Site/Files/Files/Integration/Products.xml and the activity run; the stub Job then
            // counts the two items, P1 and P2, of its one table.
            Assert.True((bool)Call("ExecuteJob", new Job(ActivityPath, "Products.log"), JobLogPath, false, Xml(Page)));
            Assert.Equal(Page, File.ReadAllText(Path.Combine(Site, "Files/Files/Integration/Products.xml")));
            Assert.Contains("Table EcomProducts: 2 rows read", File.ReadAllText(JobLogPath));
        }

        [Fact]
        public void ExecuteJobMarksExportIsDoneWhenAllPagesGoToTemporaryTables()
        {
            WriteSite();
            // With LoadAllPagesIntoTemporaryTables on and true as the third argument, the written
            // root is expected to gain ExportIsDone="True" after its batchId.
            Task.LoadAllPagesIntoTemporaryTables = true;
            var job = new Job(ActivityPath, "Products.log");

            Call("ExecuteJob", job, JobLogPath, true, Xml(Page));
            Assert.Contains("<tables batchId=\"5f0c4b8e-3c1a-4d7e-9a51-1b2c3d4e5f60\" ExportIsDone=\"True\">", File.ReadAllText(Path.Combine(Site, "Files/Files/Integration/Products.xml")));
            // A root other than <tables> is expected to be refused with an exception.
            var error = Assert.Throws<Exception>(() => Call("ExecuteJob", job, JobLogPath, false, Xml("<items />")));
            Assert.Contains("must have root <tables> element", error.Message);
        }

        [Fact]
        public void IsExportDoneOnEmptyTablesOrEmptyBatchId()
        {
            // Page has rows and a real batchId, so the export is not done; the same page without
            // its declaration must give the same answer.
            Assert.False((bool)Call("IsExportDone", Xml(Page)));
            Assert.False((bool)Call("IsExportDone", Xml(Page.Substring(Page.IndexOf("?>") + 2))));
            // A table without rows, or the empty Guid as batchId, counts as done; ErpServer
            // answers an empty page with that empty Guid.
            Assert.True((bool)Call("IsExportDone", Xml("<?xml version=\"1.0\"?><tables batchId=\"5f0c4b8e-3c1a-4d7e-9a51-1b2c3d4e5f60\"><table tableName=\"EcomProducts\" /></tables>")));
            Assert.True((bool)Call("IsExportDone", Xml(Page.Replace("5f0c4b8e-3c1a-4d7e-9a51-1b2c3d4e5f60", Guid.Empty.ToString()))));
        }

        [Fact]
        public void GetResponseHashLeavesTheBatchIdOut()
        {
            var response = Xml(Page);
            var hash = (string)Call("GetResponseHash", response);

            // Changing only the batchId keeps the hash, while changing a row changes it, so two
            // pages with the same rows hash alike whatever their batch ids.
            Assert.Equal(hash, Call("GetResponseHash", Xml(Page.Replace("5f0c4b8e", "00000000"))));
            Assert.NotEqual(hash, Call("GetResponseHash", Xml(Page.Replace("P2", "P3"))));
            // The batchId is still on the document after hashing, so GetResponseHash is expected
            // not to strip it from its argument.
            Assert.Equal("5f0c4b8e-3c1a-4d7e-9a51-1b2c3d4e5f60", response.DocumentElement.GetAttribute("batchId"));
        }

        [Fact]
        public void ImportDataWithoutTheActivityFileFails()
        {
            // Without WriteSite there is no activity file, so the stub Job has no Source or
            // Destination, and ImportData is expected to fail with this message.
            var error = Assert.Throws<Exception>(() => Call("ImportData", null, ActivityPath, JobLogPath, string.Empty, null));
            Assert.Equal("Data job creation failed.", error.Message);
        }
    }
}
