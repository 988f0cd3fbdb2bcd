/*
 * Drives RRUpdateForm through its menus and modal dialogs on a separate STA thread, with units
 * taken from units.txt or from lines written by LoadUnits. WithForm shows the form, runs a test
 * body, answers each modal dialog in turn from a queue of actions, and collects each dialog's text
 * so a test can check what was asked and what was reported. Each test then checks the form's
 * output box, its menu labels and, through ReadEEPROM, what an update left in the unit's EEPROM.
 * Two small subclasses reach protected members: one turns rescue on before the menus are built,
 * the other calls UpdateFirmware directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ObvaRo.ObvaRo3.USB;
using ObvaRo.ObvaRoGUI;
using ObvaRo.RRUpdate;
using ObvaRo.USB;
using ObvaRo.Util;
using Xunit;

namespace ObvaRo.Tests
{
	public class RRUpdateTests
	{
		/// <summary>
		/// Unit lines starting with this value appear as RRUSB units, as the "[OBVARO3] RRUSB-0"
		/// labels in the tests below show.
		/// </summary>
		const string RR = "EF362F54-8C06-467d-AE23-BDE7828F3C34";

		public RRUpdateTests()
		{
			USBStandIn.Load("units.txt");
		}

		static void LoadUnits(params string[] lines)
		{
			// The file is deleted right after Load, so Load has to read it in full; calling this
			// with no lines leaves no units, which tests use to make a unit vanish.
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, lines);
			USBStandIn.Load(path);
			File.Delete(path);
		}

		class RescueForm : RRUpdateForm
		{
			public RescueForm()
			{
				// Set before BuildMenus so the Rescue menu is built enabled; a plain RRUpdateForm
				// leaves it disabled.
				allowRescue = true;
				BuildMenus();
			}
		}

		class UpdateForm : RRUpdateForm
		{
			public void UpdateObvaRo3(USBDevice rr)
			{
				// Calls the protected UpdateFirmware with an ObvaRo3 unit whose current version is
				// 3.04FC, so a test can hook the unit's events before the update starts.
				UpdateFirmware(rr, RRType.OBVARO3, "3.04FC", false, true);
			}
		}

		// Runs body on a UI thread with the form shown. Each modal dialog but the progress dialogs
		// gets the next answer (an unexpected one is closed); returns the text of each dialog.
		static List<string> WithForm(Func<RRUpdateForm> create, Action<RRUpdateForm> body, params Action<Form>[] answers)
		{
			List<string> seen = new List<string>();
			Exception error = null;
			// The form lives on its own thread because WinForms needs an STA thread; any exception
			// is captured here, because thrown on this thread it would not fail the test, and is
			// rethrown wrapped on the test thread.
			Thread thread = new Thread(() =>
			{
				Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
				HashSet<Form> answered = new HashSet<Form>();
				// A WinForms timer ticks on this thread's message loop, which keeps running inside
				// ShowDialog and MessageBox, so it can find and answer a dialog while the body is
				// blocked on it.
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
				timer.Tick += (s, e) =>
				{
					foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
						if (dialog.Modal && dialog.Visible && !(dialog is DownloadDialog) && answered.Add(dialog))
						{
							seen.Add(TextOf(dialog));
							(queue.Count > 0 ? queue.Dequeue() : f => f.Close())(dialog);
						}
				};
				timer.Start();
				try
				{
					using (RRUpdateForm form = create())
					{
						form.Show();
						body(form);
					}
				}
				catch (Exception e)
				{
					error = e;
				}
				timer.Stop();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			if (error != null)
				throw new Exception("On the UI thread", error);
			return seen;
		}

		static string TextOf(Control control)
		{
			// Text from a non-public msgbox_text field is added when the dialog has one; otherwise
			// only Text and the text of child controls, gathered depth first, make up the result.
			FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return control.Text + "\n" + (message != null ? message.GetValue(control) : "") + string.Concat(control.Controls.Cast<Control>().Select(TextOf));
		}

		static Action<Form> Click(string text)
		{
			// First throws if no button has exactly this text.
			return f => f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
		}

		static Action<Form> Choose(string firmware)
		{
			return f =>
			{
				// The radio button is picked by its label, then the dialog is confirmed with OK.
				f.Controls.OfType<RadioButton>().First(r => r.Text == firmware).Checked = true;
				Click("OK")(f);
			};
		}

		static MenuItem Item(RRUpdateForm form, params string[] path)
		{
			Menu menu = form.Menu;
			foreach (string text in path)
				menu = menu.MenuItems.Cast<MenuItem>().Single(m => m.Text.Replace("&", "") == text);
			return (MenuItem)menu;
		}

		static string[] Labels(RRUpdateForm form, string menu)
		{
			return Item(form, "ObvaRo", menu).MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray();
		}

		static string Output(RRUpdateForm form)
		{
			return form.Controls.OfType<RichTextBox>().Single().Text;
		}

		static byte[] ReadEEPROM(string name, int loc, int len)
		{
			return (byte[])new DriverWrapperII(name, true).VendorRequestIn(0xA2, (ushort)loc, 0, (uint)len);
		}

		/// <summary>
		/// Output lines and Info/Update labels expected for units.txt; Ezusb-0 and CyUSB-0 are
		/// found but get no menu entry.
		/// </summary>
		static readonly string[] Found = { "Found EZ-USB: Ezusb-0", "Found FX1: CyUSB-0", "Found ObvaRo3: RRUSB-0", "Found ObvaRo3: RRUSB-1", "Found irNetBox: RRUSB-2", "Found irNetBox: RRUSB-3" };
		static readonly string[] Units = { "[OBVARO3] RRUSB-0", "[OBVARO3] RRUSB-1", "[IRNETBOX] RRUSB-2", "[IRNETBOX] RRUSB-3" };

		[Fact]
		public void StartListsEachUnitUnderItsKindAndBuildsTheMenus()
		{
			WithForm(() => new RRUpdateForm(), form =>
			{
				// Empty lines are dropped before comparing.
				Assert.Equal(Found, Output(form).Split('\n').Where(l => l.Length > 0));
				Assert.Equal(Units, Labels(form, "Info"));
				Assert.Equal(Units, Labels(form, "Update"));
				Assert.False(Item(form, "ObvaRo", "Rescue").Enabled);
			});
		}

		[Fact]
		public void ResetClearsTheOutputAndListsAgain()
		{
			WithForm(() => new RRUpdateForm(), form =>
			{
				Item(form, "ObvaRo", "Info", Units[0]).PerformClick();
				// After Reset, the output equals the first listing again, so the Info text is
				// gone.
				Item(form, "File", "Reset").PerformClick();
				Assert.Equal(Found, Output(form).Split('\n').Where(l => l.Length > 0));
				Assert.Equal(Units, Labels(form, "Update"));
			});
		}

		[Fact]
		public void ExitClosesTheWindow()
		{
			WithForm(() => new RRUpdateForm(), form =>
			{
				Item(form, "File", "Exit").PerformClick();
				Assert.True(form.IsDisposed);
			});
		}

		[Fact]
		public void InfoPrintsWhatTheUnitSays()
		{
			WithForm(() => new RRUpdateForm(), form =>
			{
				Item(form, "ObvaRo", "Info", Units[0]).PerformClick();
				Item(form, "ObvaRo", "Info", Units[3]).PerformClick();
				// Info appends one block per unit, each ended by a blank line; the irNetBox block
				// has no Location Info line.
				Assert.EndsWith("RRUSB-0\n  ObvaRo3.3.3 from ObvaRo\n  Serial Number: 00001234\n  Firmware Version: 3.04FC\n  Location Info: RRUSB-0 at USB1-Port3\n\n"
					+ "RRUSB-3\n  irNetBox-II.2.0 from ObvaRo\n  Serial Number: 00004567\n  Firmware Version: 2.08USB\n\n", Output(form));
			});
		}

		[Fact]
		public void AUnitRunningTheUtilityFirmwareIsToBeUnplugged()
		{
			LoadUnits(RR + ",P1,EZUSB,ObvaRo,ObvaRo3,1,3.3,3.04FC");
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
			{
				string before = Output(form);
				// Reloaded after the form listed the unit, so the menu still shows RRUSB-0 while
				// the unit now reports product RR3_Util.
				LoadUnits(RR + ",P1,EZUSB,ObvaRo,RR3_Util,1,3.3,3.04FC");
				Item(form, "ObvaRo", "Info", Units[0]).PerformClick();
				Item(form, "ObvaRo", "Update", Units[0]).PerformClick();
				// Neither click writes to the output; each only shows the unplug message, answered
				// with OK.
				Assert.Equal(before, Output(form));
			}, Click("OK"), Click("OK"));
			Assert.All(seen, text => Assert.Contains("Please reset (unplug) ObvaRo", text));
			Assert.Equal(2, seen.Count);
		}

		[Theory]
		[InlineData(0, 0x2000, "This will update the firmware for RRUSB-0 from version 3.04FC to version 3.05FC")]
		[InlineData(1, 0x4000, "The version of your firmware is up-to-date: 1.07")]
		public void UpdateWritesAndVerifiesTheObvaRo3Firmware(int unit, int top, string confirmation)
		{
			string name = "RRUSB-" + unit;
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
			{
				Item(form, "ObvaRo", "Update", Units[unit]).PerformClick();
				// Yes answers the confirmation; OK answers the unplug message shown after
				// programming and verifying.
				Assert.Contains("Going to update firmware on " + name + "\n --> Programmed EEPROM.\n --> Verified EEPROM.\n", Output(form));
			}, Click("Yes"), Click("OK"));
			// RRUSB-0 goes from 3.04FC to 3.05FC; RRUSB-1 is already at 1.07 and is still updated
			// once Yes is clicked.
			Assert.Contains(confirmation, seen[0]);
			Assert.Contains("Please unplug the ObvaRo3", seen[1]);
			// Afterwards the first 256 EEPROM bytes read back as zero.
			Assert.Equal(new byte[256], ReadEEPROM(name, 0, 256));
			// Product version 1.0 set on the blank unit, and the blank update count (65535) incremented.
			Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0x00 }, ReadEEPROM(name, top - 0x14, 4));
		}

		[Fact]
		public void UpdateAsksBeforeLoadingOlderFirmwareAndRefusesFCFirmwareOnOtherHardware()
		{
			// RRUSB-0 runs 3.06FC, newer than the 3.05FC to be loaded; RRUSB-1 has product version
			// 2.1 and FC firmware.
			LoadUnits(RR + ",P1,EZUSB,ObvaRo,ObvaRo3,1,3.3,3.06FC", RR + ",P2,EZUSB,ObvaRo,ObvaRo3,2,2.1,3.04FC");
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
			{
				Item(form, "ObvaRo", "Update", "[OBVARO3] RRUSB-0").PerformClick();
				Assert.EndsWith("Firmware update for RRUSB-0 terminated.\n\n", Output(form));
				Item(form, "ObvaRo", "Update", "[OBVARO3] RRUSB-1").PerformClick();
			}, Click("No"), Click("OK"));
			Assert.Contains("(3.06FC) is newer than the version to be loaded! Updating will load an older version (3.05FC)", seen[0]);
			Assert.Contains("Hardware does not support this firmware", seen[1]);
			Assert.Equal(2, seen.Count);
			// RRUSB-1 still starts with a blank byte, so nothing was written.
			Assert.Equal(new byte[] { 0xFF }, ReadEEPROM("RRUSB-1", 0, 1));
		}

		[Fact]
		public void UpdateStopsWhenTheUtilityFirmwareDoesNotStartOrIsNotFoundAgain()
		{
			string ezusb = RR + ",P1,EZUSB,ObvaRo,ObvaRo3,1,3.3,3.04FC", fx1 = RR + ",P2,FX1,ObvaRo,ObvaRo3-II,2,3.0,1.07";
			LoadUnits(ezusb, fx1);
			List<string> seen = WithForm(() => new UpdateForm(), form =>
			{
				// RRUSB-0 drops off while its utility firmware loads and is back before the failure is answered.
				ObvaRo3USBImpl rr = ObvaRo3USBImpl.GetInstance("RRUSB-0");
				// Every progress event empties the unit list, so the download to RRUSB-0 fails;
				// the second answer restores both units before pressing OK.
				rr.DownloadProgress += (s, e) => LoadUnits();
				((UpdateForm)form).UpdateObvaRo3(rr);
				// RRUSB-1 comes back on another port after its utility firmware loads.
				Item(form, "ObvaRo", "Update", "[OBVARO3] RRUSB-1").PerformClick();
				Assert.DoesNotContain("Programmed EEPROM", Output(form));
			}, Click("Yes"), f => { LoadUnits(ezusb, fx1); Click("OK")(f); },
				f => { LoadUnits(ezusb, fx1.Replace("P2", "P3")); Click("Yes")(f); }, Click("OK"));
			// seen[0] and seen[2] are the confirmations for the two units, seen[1] the failed
			// download on RRUSB-0, and seen[3] the lost utility device after RRUSB-1 moved from P2
			// to P3.
			Assert.Contains("Download failed: Unable to open USB device: RRUSB-0", seen[1]);
			Assert.Contains("Unable to find the EEPROM utility device", seen[3]);
			Assert.Equal(4, seen.Count);
			// Both EEPROMs still begin 0xFF, so neither update reached programming.
			Assert.Equal(new byte[] { 0xFF }, ReadEEPROM("RRUSB-0", 0, 1));
			Assert.Equal(new byte[] { 0xFF }, ReadEEPROM("RRUSB-1", 0, 1));
		}

		[Theory]
		[InlineData(2, "USB", 0x2000, 2)]
		[InlineData(3, "IP", 0x4000, 1)]
		public void UpdateOfAnIrNetBoxChangesItsInterface(int unit, string firmware, int top, byte productVersion)
		{
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
				Item(form, "ObvaRo", "Update", Units[unit]).PerformClick(), Choose(firmware), Click("Yes"), Click("OK"));
			Assert.Contains("This will change the interface used to communicate with the irNetBox", seen[1]);
			Assert.Contains("Please unplug the irNetBox power", seen[2]);
			// Choosing USB on RRUSB-2 leaves 2 at top−0x12, and choosing IP on RRUSB-3 leaves 1;
			// the byte after it is 0 in both cases.
			Assert.Equal(new byte[] { productVersion, 0 }, ReadEEPROM("RRUSB-" + unit, top - 0x12, 2));
		}

		[Fact]
		public void CancellingTheIrNetBoxFirmwareChoiceEndsTheUpdate()
		{
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
			{
				string before = Output(form);
				Item(form, "ObvaRo", "Update", Units[2]).PerformClick();
				// Cancel leaves the output unchanged, and the choice dialog is the only one shown.
				Assert.Equal(before, Output(form));
			}, Click("Cancel"));
			Assert.Single(seen);
			Assert.Equal(new byte[] { 0xFF }, ReadEEPROM("RRUSB-2", 0, 1));
		}

		[Fact]
		public void RescueWarnsThenUpdatesWithoutComparingVersions()
		{
			List<string> seen = WithForm(() => new RescueForm(), form =>
			{
				Assert.True(Item(form, "ObvaRo", "Rescue").Enabled);
				Item(form, "ObvaRo", "Rescue", "[OBVARO3] RRUSB-0").PerformClick();
			}, Click("Yes"), Click("OK"));
			// Rescue shows this warning instead of comparing versions, then writes the EEPROM as a
			// normal update does.
			Assert.Contains("This will attempt to download the firmware regardless of the device state", seen[0]);
			Assert.Contains("Please unplug the ObvaRo3", seen[1]);
			Assert.Equal(new byte[256], ReadEEPROM("RRUSB-0", 0, 256));
		}

		[Fact]
		public void AboutShowsTheSixFirmwareVersions()
		{
			List<string> seen = WithForm(() => new RRUpdateForm(), form => Item(form, "Help", "About").PerformClick(), Click("OK"));
			// All six versions appear in the one About dialog.
			foreach (string version in new[] { "3.05FC", "1.07", "IP version: 1.10IP", "USB version: 1.10USB", "IP version: 2.10IP", "USB version: 2.10USB" })
				Assert.Contains(version, seen[0]);
		}

		[Fact]
		public void DownloadDialogShowsAFailureThatCameBeforeItsWindow()
		{
			List<string> seen = WithForm(() => new RRUpdateForm(), form =>
			{
				DownloadDialog dialog = new DownloadDialog("Downloading");
				// Both handlers run before ShowDialog creates the window, so the failure has to be
				// kept until then; WithForm skips the DownloadDialog itself, leaving only the
				// failure message in seen.
				dialog.ProgressHandler(this, new DownloadEventArgs(50, false, null));
				dialog.DownloadCompleteHandler(this, new DownloadEventArgs(-1, false, new Exception("unit gone")));
				dialog.ShowDialog();
			}, Click("OK"));
			Assert.Contains("Download failed: unit gone", Assert.Single(seen));
		}
	}
}
