using GarroRex;

// Only file names, or nothing at all, would open the windowed app, which this program doesn't
// hold: the usage stands in for it.
var code = Cli.Run(args);
if (code == null) Console.WriteLine(Cli.Usage);
return code ?? 0;
