// Example: drives an X-ray generator through summit.Generator the way a console program does.
// Arguments: port name, kVp, focal spot, mAs, mA.
using System;
using System.Globalization;
using summit;

/// <summary>
/// Exit code 2 marks a usage error and 1 a port that would not open, so a calling script can tell
/// them apart.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("usage: SummitExample <port> <kVp> <focal spot> <mAs> <mA>");
            return 2;
        }
        Generator generator = new Generator();
        Console.WriteLine($"{generator.DllDescription}, part {generator.DllPartno}, version {generator.DllVersion}");
        if (!generator.OpenGeneratorComPort(args[0]))
        {
            Console.WriteLine($"cannot open port {args[0]}");
            return 1;
        }

        // Each call's bool is only printed, and the program goes on to the next step even when one
        // returns false.
        Report("TurnOn", generator.TurnOn(Generator.PowerOnOffType.OnNormal));
        Report("RequestGenParameters", generator.RequestGenParameters());
        Console.WriteLine($"model {generator.Model}, generator software {generator.GenSwVersion}, console software {generator.ConSwVersion}");
        Console.WriteLine($"kVp range {generator.MinkVp}-{generator.MaxkVp}");
        Console.WriteLine($"mA stations: small {generator.MaxSmallMaStations}, large {generator.MaxLargeMaStations}; mAs stations: small {generator.MaxSmallmAsStations}, large {generator.MaxLargemAsStations}");
        Console.WriteLine($"power status {generator.PowerOnStatus}");

        // These assignments only stage the values; UpdateGenTechniques sends them, and the
        // confirmed line prints what Generator shows afterwards. mAs is parsed with the invariant
        // culture so 12.5 reads the same in any locale.
        generator.KVp = int.Parse(args[1]);
        generator.FocalSpot = args[2];
        generator.MAs = float.Parse(args[3], CultureInfo.InvariantCulture);
        generator.MA = int.Parse(args[4]);
        Report("UpdateGenTechniques", generator.UpdateGenTechniques());
        Console.WriteLine($"confirmed: kVp {generator.KVp}, focal spot {generator.FocalSpot}, mAs {generator.MAs}, mA {generator.MA}");

        // Power is turned off while the port is still open, since TurnOff itself talks over the
        // port.
        Report("TurnOff", generator.TurnOff());
        Report("CloseGeneratorComPort", generator.CloseGeneratorComPort());
        return 0;
    }

    static void Report(string call, bool result)
    {
        Console.WriteLine(result ? $"{call}: ok" : $"{call}: returned false");
    }
}
