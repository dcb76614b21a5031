// A caller of the library: checks an RPSS file against a FINESS and a period.
// Arguments: input result log FINESS exDGF exOQN period(0..12) year
using System;
using QUATEVIA.API.PP.HAD.PAPRICA;

if (args.Length != 8)
{
    Console.Error.WriteLine("usage: input result log FINESS exDGF exOQN period year");
    return 2;
}

bool bAccepte = new CtlRPSS().ctlCoherRPSS(args[0], args[1], args[2], args[3],
    bool.Parse(args[4]), bool.Parse(args[5]), int.Parse(args[6]), int.Parse(args[7]),
    out long lNbLu, out long lNbIgnore, out long lNbErr);

Console.WriteLine($"accepted: {bAccepte}; read: {lNbLu}, ignored: {lNbIgnore}, errors: {lNbErr}");
return 0;
