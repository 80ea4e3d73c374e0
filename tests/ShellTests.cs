/*
 * Starts the shell on the sample system and checks what it loads and how its list views behave.
 * Each test builds its own host; the list tests show a ShellForm, open a list, pump window
 * messages and read the panel's tab control and grids. The Shell collection keeps these tests from
 * running in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Pivotal.Engine.Client.Services.Conversion;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Shell;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // The shell's own start-up on the sample system, signed in as the process user (admin, user A1).
    [Collection("Shell")]
    public class ShellTests
    {
        private static ShellHost Start() => ShellHost.Start(new SystemClient(new Uri("http://localhost:8080/"), "Sample"));

        [Fact]
        public void LoadsTheModuleAndTheConversionService()
        {
            ShellHost host = Start();
            Assert.Equal("CRMActionObjectsApplication", host.AddIn.Name);
            Assert.Equal("Sign In", host.AddIn.OptionsPage.Name);
            Assert.IsType<ConversionService>(host.RootWorkItem.Services.Get<IConversionService>());
        }

        // Each list: its grid tabs in order, each with the names of its rows; "mine" is admin's own item.
        [Theory]
        [InlineData(MetaQueryTarget.Filters, "Saved_Lookup_Name", 3, "My Prospects")]
        [InlineData(MetaQueryTarget.Reports, "Report_Name", 3, "")]
        [InlineData(MetaQueryTarget.LetterExpress, "Mail_Merge_Name", 3, "Follow Up")]
        [InlineData(MetaQueryTarget.Actions, "Saved_List_Name", 3, "Target Companies")]
        [InlineData(MetaQueryTarget.Workflows, "Workflow_Name", 2, "Assign Company")]
        public void OpensEachListWithItsTabsFilled(MetaQueryTarget target, string nameField, int tabCount, string mine)
        {
            ShellHost host = Start();
            var opened = new List<object[]>();
            // Searches announce themselves as OnSearchesLoaded; every other target builds the name
            // from its enum name, so Reports gives OnReportsLoaded.
            host.NotificationService.Subscribe(target == MetaQueryTarget.Filters ? "OnSearchesLoaded" : "On" + target + "Loaded", (s, e) => opened.Add(e.Args));
            using (var form = new ShellForm(host))
            {
                form.Show();
                PivotalWinFormPanel panel = form.OpenList(target);
                Assert.NotNull(panel);
                Assert.Single(opened);
                // The panel must sit directly in the tab page that the form's content has
                // selected.
                Assert.Same(form.Content.SelectedTab, panel.Parent);
                TabControl tabs = panel.Controls.OfType<TabControlWithStyle>().Single();
                // Recent (not for workflows), My and All; searches add a Find tab.
                Assert.Equal(tabCount + (target == MetaQueryTarget.Filters ? 1 : 0), tabs.TabPages.Count);

                var rows = new List<string[]>();
                // The loop reads pages 0 to tabCount-1 only, so for searches the last page is
                // never read.
                for (int i = 0; i < tabCount; i++)
                {
                    tabs.SelectedIndex = i;
                    // Selecting a page and pumping messages gives the grid on it the chance to
                    // load before its rows are read.
                    Application.DoEvents();
                    ResultsViewControl grid = tabs.TabPages[i].Controls.OfType<ResultsViewControl>().Single();
                    rows.Add(grid.AllCurrentlyLoadedItems.Select(o => (string)o.GetAttribute(nameField).Value).ToArray());
                }
                // The last page read is All and the one before it is My; for the two pages of
                // Workflows that is 1 and 0.
                string[] all = rows[tabCount - 1], my = rows[tabCount - 2];
                // An empty mine, as for Reports, means the My page must have no rows at all.
                Assert.Equal(mine.Length == 0 ? new string[0] : new[] { mine }, my);
                // The My names must all appear among the All names, and All must hold strictly
                // more.
                Assert.Subset(new HashSet<string>(all), new HashSet<string>(my));
                Assert.True(all.Length > my.Length);
            }
        }

        // The tab a list opens on follows the caller's filter; an empty My or Recent tab gives way to the next.
        [Theory]
        [InlineData(MetaQueryTarget.Filters, MetaQueryAdditionalFilter.MyRecentlyModifiedActionObjects, 1)]
        [InlineData(MetaQueryTarget.Reports, MetaQueryAdditionalFilter.MyRecentlyModifiedActionObjects, 0)]
        [InlineData(MetaQueryTarget.Filters, MetaQueryAdditionalFilter.AllRecentlyUsedActionObjects, 0)]
        [InlineData(MetaQueryTarget.Reports, MetaQueryAdditionalFilter.AllActionObjects, 2)]
        public void OpensOnTheTabOfTheFilter(MetaQueryTarget target, MetaQueryAdditionalFilter filter, int tab)
        {
            using (var form = new ShellForm(Start()))
            {
                form.Show();
                TabControl tabs = form.OpenList(target, filter).Controls.OfType<TabControlWithStyle>().Single();
                // Pumping messages first lets the list settle on its starting page before
                // SelectedIndex is read; Reports with AllActionObjects must end on page 2.
                Application.DoEvents();
                Assert.Equal(tab, tabs.SelectedIndex);
            }
        }

        [Fact]
        public void ConversionServiceRoundTrip()
        {
            var service = Start().RootWorkItem.Services.Get<IConversionService>();
            var value = new Dictionary<string, int[]> { ["a"] = new[] { 1, 2 }, ["b"] = new int[0] };
            string text = service.ObjectToBinaryStringRep(value);
            // The dictionary must come back as the same type with equal contents, the empty array
            // under b included; null serialises to null, and 7 becomes a list whose first element
            // is 7.
            Assert.Equal(value, Assert.IsType<Dictionary<string, int[]>>(service.BinaryStringRepToObject(text)));
            Assert.Null(service.ObjectToBinaryStringRep(null));
            Assert.Equal(7, service.ObjectToParameterList(7)[0]);
        }
    }
}
