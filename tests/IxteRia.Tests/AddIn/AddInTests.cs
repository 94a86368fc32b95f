/*
 * Connects the add-in as Excel would through ExcelWithAddIn, then checks it from several sides:
 * licence and event wiring on connection, file watches that invalidate the ribbon, ribbon XML
 * callbacks, per-language source kept in workbook custom XML parts, the editor task pane, DLL
 * reload and user ribbons, the settings dialogs, and assembly resolution. Each test builds its own
 * ExcelWithAddIn and disposes it, which detaches the add-in's process-wide handlers and restores
 * the UDF settings that tests overwrite. Private steps are reached by name through reflection, so
 * renaming those members of ComAddIn breaks these tests rather than compilation. Dialogs and boxes
 * are driven through Boxes.Closing, whose returned list the tests expect to be empty or to hold
 * the one licence message.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using IxteRia.ManagedXll;
using IxteRia.Registration;
using IxteRia.Ribbon;
using IxteRia.UI;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;

namespace IxteRia.Tests
{
    public class AddInTests
    {
        /// <summary>
        /// Path of the demo assembly; tests use it as a UDF file source, as a search folder's
        /// content and as compiled DLL bytes.
        /// </summary>
        static string Demo { get { return typeof(IxteRia.Demo.MyFRibbon).Assembly.Location; } }

        [Fact]
        public void ConnectionVerifiesTheLicenceAttachesItsHandlersAndWatchesTheLicenceFolder()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // The licence folder is fresh and empty, so connecting shows exactly one licence
                // box, in the form title, colon, message.
                Assert.Equal(new[] { "IxteRia License: IxteRia license not found. Please go to Excel->IxteRia->License Key" }, excel.ConnectBoxes);
                Assert.False(LicenseChecker.HasValidLicense);
                // Connecting makes the Excel application the add-in was given the one that
                // ExcelApplication.Current returns.
                Assert.Same(excel.Excel, ExcelApplication.Current);

                // For each of the four workbook events, this reads the Application's private
                // delegate field and requires exactly one handler whose target is the add-in;
                // Single fails if the add-in subscribed twice or not at all.
                foreach (var name in new[] { "WorkbookBeforeClose", "WorkbookBeforeSave", "WorkbookDeactivate", "WorkbookActivate" })
                {
                    var handlers = (Delegate)typeof(Microsoft.Office.Interop.Excel.Application).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(excel.Excel);
                    Assert.Equal("applicationObject_" + name, handlers.GetInvocationList().Single(d => d.Target == excel.AddIn).Method.Name);
                }

                // The file name carries the machine name: on a machine named PC1 it is
                // IxteRia20_PC1.dlsc.
                var file = Path.Combine(excel.LicenseFolder, "IxteRia20_" + Environment.MachineName + ".dlsc");
                File.WriteAllText(file, "<License />");
                // Pumping messages lets the watcher's notification, posted to the Windows Forms
                // context, run and invalidate the ribbon; the wait gives up after ten seconds.
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return excel.Ribbon.InvalidateCount > 0; }, 10000));
                // LicensePath may use backslashes, so it is normalised before comparing with the
                // Path.Combine result.
                Assert.Equal(file, LicenseChecker.LicensePath.Replace('\\', '/'));
                // The path is picked up, but "<License />" holds no valid licence, so the flag
                // stays false.
                Assert.False(LicenseChecker.HasValidLicense);
            }
        }

        [Fact]
        public void AChangedUdfFileInvalidatesTheRibbon()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // A GUID in the name keeps runs from sharing or colliding on the temp file.
                var file = Path.Combine(Path.GetTempPath(), "ixteria-udf-" + Guid.NewGuid().ToString("N") + ".dll");
                File.WriteAllText(file, "");
                IxteRiaUserSettings.Instance.UdfFileSourceArray = new[] { file };
                // OnLoad runs after the source is set, so the ribbon load sees the new UDF file.
                excel.AddIn.OnLoad(excel.Ribbon);

                File.WriteAllText(file, "changed");
                // Only the file's change can invalidate here, since the ribbon was fresh when
                // OnLoad ran.
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return excel.Ribbon.InvalidateCount > 0; }, 10000));
            }
        }

        [Fact]
        public void RibbonCallbacksExistEnableStatesAreOffAndImagesAreKnown()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // GetCustomUI returns the ribbon XML for the workbook ribbon id; every attribute
                // of every element is inspected.
                var ui = XDocument.Parse(((IRibbonExtensibility)excel.AddIn).GetCustomUI("Microsoft.Excel.Workbook")).Root;
                var attributes = ui.DescendantsAndSelf().Attributes();
                // Attributes starting with "on" or "get", plus loadImage, name callbacks; each
                // must be a public method of ComAddIn, because GetMethod without binding flags
                // finds only public ones.
                var callbacks = attributes.Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "loadImage");
                Assert.All(callbacks, a => Assert.NotNull(typeof(ComAddIn).GetMethod(a.Value)));
                // Each getEnabled callback is called with a null control and must return false in
                // this unlicensed setup.
                Assert.All(attributes.Where(a => a.Name.LocalName == "getEnabled"),
                    a => Assert.False((bool)typeof(ComAddIn).GetMethod(a.Value).Invoke(excel.AddIn, new object[] { null })));
                Assert.All(attributes.Where(a => a.Name.LocalName == "image"), a =>
                {
                    try { Assert.NotNull(excel.AddIn.GetImage(a.Value)); }
                    catch (NotImplementedException) { } // Mono's AxHost has no OLE picture: the name reached the converter
                });
                // An image name the add-in does not know yields null instead of an exception.
                Assert.Null(excel.AddIn.GetImage("unknown"));
            }
        }

        [Fact]
        public void SourceIsKeptPerLanguageInTheWorkbookApartFromTheDll()
        {
            using (var excel = new ExcelWithAddIn())
            {
                var book = excel.Book;
                // Three languages are saved, then the F# DLL, then the F# source again, so the
                // last save replaces text already stored.
                excel.Call("save", Language.FS, "let f x = x + 1", book);
                excel.Call("save", Language.CS, "public class C { }", book);
                excel.Call("save", Language.VB, "Public Class V\nEnd Class", book);
                excel.Call("saveDll", Language.FS, new byte[] { 1, 2, 3 }, book);
                excel.Call("save", Language.FS, "let f x = x + 2", book);

                // Load returns the second F# save, so a save overwrites its language's part rather
                // than adding one.
                Assert.Equal("let f x = x + 2", excel.Call("load", Language.FS, book));
                Assert.Equal("public class C { }", excel.Call("load", Language.CS, book));
                Assert.Equal("Public Class V\nEnd Class", excel.Call("load", Language.VB, book));
                // Four parts: one per language source and one for the DLL, kept apart from the F#
                // source.
                Assert.Equal(4, book.CustomXMLParts.Count);
                // The bytes 1, 2, 3 are stored as AQID, their Base64 form, inside the DLL's
                // element.
                Assert.Contains(book.CustomXMLParts, p => p.XML.Contains("<fsdll6eca39a65c5e4607af67854a4dafd4c7>AQID<"));
                // A workbook from another Application, with no parts, loads as an empty string
                // rather than null or an exception.
                Assert.Equal("", excel.Call("load", Language.FS, new Microsoft.Office.Interop.Excel.Application().Workbooks.Add()));
            }
        }

        [Fact]
        public void TheEditorPaneIsCreatedFromItsProgIdAroundAnEditorControl()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // Panes wraps the real factory to record each pane's content; the add-in must
                // create exactly one, around an EditorControl.
                var panes = new List<object>();
                var factory = new Panes(panes);
                ((ICustomTaskPaneConsumer)excel.AddIn).CTPFactoryAvailable(factory);
                Assert.IsType<EditorControl>(panes.Single());
            }
        }

        /// <summary>
        /// Passes creation on to CTPFactory, checks the pane title and records the content control,
        /// so the test sees what the add-in put in the pane.
        /// </summary>
        class Panes : ICTPFactory
        {
            readonly List<object> _created;
            public Panes(List<object> created) { _created = created; }
            public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
            {
                var pane = new CTPFactory().CreateCTP(CTPAxID, CTPTitle, CTPParentWindow);
                Assert.Equal("Code Editor", CTPTitle);
                _created.Add(pane.ContentControl);
                return pane;
            }
        }

        [Fact]
        public void ACompiledDllIsStoredThenTheXllAndTheWorkbooksRibbonsReload()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // Stores the demo DLL in the workbook, then reloads; any box shown during these
                // steps ends up in boxes.
                var boxes = Boxes.Closing(() =>
                {
                    excel.Call("saveDll", Language.FS, File.ReadAllBytes(Demo), excel.Book);
                    excel.Call("reload");
                });

                Assert.Empty(boxes);
                // The reload leaves exactly one registered XLL, the bootstrap one.
                Assert.EndsWith(".Bootstrap.xll", excel.Excel.RegisteredXlls.Single());
                // The demo ribbon's ProgId comes from ComRegistration, and the reload must leave
                // that add-in connected.
                var progId = ComRegistration.GetProgId(typeof(IxteRia.Demo.MyFRibbon));
                Assert.True(excel.Excel.COMAddIns.Item(progId).Connect);
            }
        }

        [Fact]
        public void UserRibbonsConnectThroughComAddInsAndLeaveNoKeys()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // The single-string form of the setting; the array form is checked elsewhere.
                IxteRiaUserSettings.Instance.UdfFileSources = Demo;
                var boxes = Boxes.Closing(excel.AddIn.LoadRibbons);

                Assert.Empty(boxes);
                // The ProgId is the ribbon type's full name plus a dot and a suffix, matched
                // without regard to case.
                var ribbon = excel.Excel.COMAddIns.Single(a => a.ProgId.StartsWith("IxteRia.Demo.MyFRibbon.", StringComparison.OrdinalIgnoreCase));
                Assert.True(ribbon.Connect);
                // The connected object is an instance of the demo ribbon type itself.
                Assert.Equal("IxteRia.Demo.MyFRibbon", ribbon.Object.GetType().FullName);
                // After connecting, neither the Excel add-in key nor the class key is left in the
                // current user's registry.
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\" + ribbon.ProgId));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ribbon.ProgId));
            }
        }

        [Fact]
        public void DialogsOpenAndSaveWhatTheirReadersRead()
        {
            using (var excel = new ExcelWithAddIn())
            {
                var opened = new List<string>();
                // Location of the licensing library's assembly, used as a reference file for the
                // workbook.
                var refs = typeof(Desaware.MachineLicense40.ClientLicense).Assembly.Location;
                // Runs while the dialogs are open: every form except message boxes is recorded by
                // type name, filled in where it is a list or customization dialog, saved and
                // closed; ToList copies OpenForms first because closing a form changes that
                // collection.
                Action answer = () =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name != "MessageBoxForm").ToList())
                    {
                        opened.Add(form.GetType().Name);
                        var list = form as SourceListDialog;
                        if (list != null)
                        {
                            list.List.Items.Clear();
                            // SearchFolders takes the demo's folder; other list dialogs take the
                            // demo file.
                            list.List.Items.Add(list is SearchFolders ? Path.GetDirectoryName(Demo) : Demo);
                            list.SaveList();
                        }
                        var workbook = form as WorkbookCustomization;
                        if (workbook != null)
                        {
                            workbook.LicenseKey.Text = "AAAA-BBBB";
                            workbook.AddFile(workbook.References, refs);
                            workbook.AddFile(workbook.Customizations, Demo);
                            workbook.SaveParts();
                        }
                        form.Close();
                    }
                };
                // Counts WorkbookActivate raised on the static ExcelWrap event; the handler is
                // removed in finally so later tests never reach it.
                int activations = 0;
                IxteRia.XlProvider.XlInterop.ExcelWrap.WorkbookActivateDel activated = () => activations++;
                IxteRia.XlProvider.XlInterop.ExcelWrap.WorkbookActivate += activated;
                try
                {
                    Assert.Empty(Boxes.Closing(() =>
                    {
                        // Seven calls with a null control; six open a form, in this order, and
                        // RefreshXlProvider opens none.
                        excel.AddIn.ShowLicense(null);
                        excel.AddIn.EditExcelAssemblies(null);
                        excel.AddIn.EditSearchFolders(null);
                        excel.AddIn.EditWorkbookAssemblies(null);
                        excel.AddIn.NewWorkbookAssemblies(null);
                        excel.AddIn.ShowAbout(null);
                        excel.AddIn.RefreshXlProvider(null);
                    }, answer));
                }
                finally
                {
                    IxteRia.XlProvider.XlInterop.ExcelWrap.WorkbookActivate -= activated;
                }

                Assert.Equal(new[] { "Registration", "IxteRiaOptions", "SearchFolders", "WorkbookCustomization", "NewWorkbook", "About" }, opened);
                // The new-workbook dialog added a second workbook, which is now active instead of
                // the test's book.
                Assert.Equal(2, excel.Excel.Workbooks.Count);
                Assert.NotSame(excel.Book, excel.Excel.ActiveWorkbook);
                Assert.Equal(new[] { Demo }, IxteRiaUserSettings.Instance.UdfFileSourceArray);
                Assert.Equal(new[] { Path.GetDirectoryName(Demo) }, IxteRiaUserSettings.Instance.UdfFolderSourceArray);
                // Key, reference and customization are read back from the active workbook.
                Assert.Equal("AAAA-BBBB", ExcelApplication.GetActiveWorkbookLicenseKey());
                // The reference is stored under a path made of "C:\" and the file name, not its
                // real location.
                Assert.Equal("C:\\" + Path.GetFileName(refs), ExcelApplication.GetActiveWorkbookVirtualRefAssemblies().Single().Item1);
                Assert.Equal("IxteRia.Demo", ExcelApplication.GetActiveWorkbookCustomizationAssemblies().Single().GetName().Name);
                // The dialogs raise WorkbookActivate exactly once.
                Assert.Equal(1, activations);
            }
        }

        [Fact]
        public void AssembliesAreFoundInTheUdfFilesAndFolders()
        {
            using (var excel = new ExcelWithAddIn())
            {
                // A unique folder with a files and a folder subdirectory, one compiled library in
                // each.
                var folder = Path.Combine(Path.GetTempPath(), "ixteria-resolve-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(folder, "files"));
                Directory.CreateDirectory(Path.Combine(folder, "folder"));
                Compile(Path.Combine(folder, "files", "UdfByFile.dll"));
                Compile(Path.Combine(folder, "folder", "UdfByFolder.dll"));
                // The file list names Other.dll, not UdfByFile.dll, yet UdfByFile loads, so the
                // resolver also looks beside listed files.
                IxteRiaUserSettings.Instance.UdfFileSourceArray = new[] { Path.Combine(folder, "files", "Other.dll") };
                // The missing folder comes first; resolution must pass over it and find the
                // library in the second.
                IxteRiaUserSettings.Instance.UdfFolderSourceArray = new[] { Path.Combine(folder, "missing"), Path.Combine(folder, "folder") };

                Assert.NotNull(Assembly.Load("UdfByFile, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null").GetType("K"));
                Assert.NotNull(Assembly.Load("UdfByFolder, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null").GetType("K"));
                // A name found in neither place must end in FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => Assembly.Load("UdfNowhere, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null"));
            }
        }

        static void Compile(string path)
        {
            using (var provider = CodeDomProvider.CreateProvider("C#"))
            {
                var result = provider.CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path }, "public class K { }");
                Assert.Empty(result.Errors);
            }
        }
    }
}
