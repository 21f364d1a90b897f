using System;
using System.Windows.Forms;

namespace Fenlerio.Instrument.IO.Example
{
	/// <summary>
	/// Shows the instrument chooser, then opens the chosen instrument as a QCL laser controller and
	/// prints its identity and a few readings.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main()
		{
			Chooser chooser = new Chooser();
			chooser.AllowedControllers = Chooser.CtrlEnum.CtrlAll;
			if (chooser.ShowDialog() != DialogResult.OK)
			{
				Console.WriteLine("No instrument chosen.");
				return 1;
			}

			QCLInstrument qcl = new QCLInstrument();
			if (!qcl.OpenEx(chooser.ResourcePath))
			{
				Console.WriteLine("Unable to open {0}", chooser.ResourcePath);
				return 1;
			}

			Console.WriteLine("Path:     {0} ({1})", qcl.Path, qcl.ControllerName);
			Console.WriteLine("Model:    {0}", qcl.Model);
			Console.WriteLine("Serial:   {0}", qcl.Serial);
			Console.WriteLine("Version:  {0}", qcl.Version);
			Console.WriteLine("Iset:     {0} A (max {1} A)", qcl.Iset, qcl.IsetMax);
			Console.WriteLine("Imon:     {0} A", qcl.Imon);
			Console.WriteLine("Vmon:     {0} V", qcl.Vmon);
			Console.WriteLine("Fault:    {0}", qcl.Fault);
			qcl.Close();
			return 0;
		}
	}
}
