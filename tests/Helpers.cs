using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows.Forms;
using Fenlerio.StandIn;
using Xunit;

// The dialogs share one UI toolkit and the stand-ins share their state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class StandIns
{
	public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

	/// <summary>An instrument stand-in on loopback, on a free port, with the first data file's values.</summary>
	public static InstrumentStandIn StartInstrument()
	{
		InstrumentStandIn instrument = new InstrumentStandIn(Path.Combine(Root, "stubs", "instrument", "qcl1.txt"), IPAddress.Loopback, 0);
		instrument.Start();
		return instrument;
	}

	/// <summary>
	/// The addresses of the instruments that tests/run starts beside the network namespace. Fails
	/// unless this runs inside that namespace, where its veth end is the only interface that is up,
	/// so that no broadcast can reach another network.
	/// </summary>
	public static string[] NetworkInstruments()
	{
		string own = Environment.GetEnvironmentVariable("FENLERIO_NETNS_IF");
		Assert.False(string.IsNullOrEmpty(own), "not inside the network namespace that tests/run makes");
		foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (network.OperationalStatus == OperationalStatus.Up)
				Assert.Equal(own, network.Name);
		}
		return Environment.GetEnvironmentVariable("FENLERIO_NET_INSTRUMENTS").Split(' ');
	}
}

static class Dialogs
{
	public static T Find<T>(Form form, string name) where T : Control
	{
		return (T)form.Controls.Find(name, true).Single();
	}

	/// <summary>Raises a protected event method, as the toolkit does for a double-click.</summary>
	public static void Raise(Control control, string method, EventArgs args)
	{
		control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null)
			.Invoke(control, new object[] { args });
	}

	/// <summary>
	/// Shows the form modally and, once it is shown, runs the steps one by one on its thread. Each
	/// message box that opens meanwhile is closed, and its caption added to messages. The form is
	/// closed if the steps leave it open; a failed step fails the test.
	/// </summary>
	public static DialogResult Show(Form form, List<string> messages, params Action[] steps)
	{
		Queue<Action> queue = new Queue<Action>(steps);
		Exception failure = null;
		Timer stepper = new Timer { Interval = 100 };
		Timer closer = new Timer { Interval = 50 };
		stepper.Tick += (sender, e) =>
		{
			try
			{
				if (queue.Count > 0 && failure == null)
					queue.Dequeue()();
				else
					form.Close();
			}
			catch (Exception ex)
			{
				failure = ex;
				form.Close();
			}
		};
		closer.Tick += (sender, e) =>
		{
			foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
			{
				messages.Add(box.Text);
				box.Close();
			}
		};
		form.Shown += (sender, e) =>
		{
			stepper.Start();
			closer.Start();
		};
		DialogResult result = form.ShowDialog();
		stepper.Dispose();
		closer.Dispose();
		if (failure != null)
			throw new Exception("a step failed", failure);
		return result;
	}
}
