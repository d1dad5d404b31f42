// Stand-in for the AD CS command-line tools: `certutil.exe` and `certreq.exe` (only the verbs, options
// and output shapes the console reads), and `ca-seed` (creates the stand-in CAs). The wrapper scripts in
// stubs/ca/bin call this program with the tool name first.
using Lordalin.Stubs.Ca;
using Lordalin.Stubs.Ca.Cli;

var tool = args.Length > 0 ? args[0].ToLowerInvariant() : "";
var rest = args.Skip(1).ToArray();
try
{
    switch (tool)
    {
        case "certutil": return CertUtil.Run(rest);
        case "certreq": return CertReq.Run(rest);
        case "ca-seed":
            foreach (var line in CaSeed.Run(rest.Any(a => a is "--reset" or "-reset")))
                Console.WriteLine(line);
            return 0;
        default:
            Console.Error.WriteLine("usage: Lordalin.Stubs.Ca.Cli certutil|certreq|ca-seed [args]");
            return 2;
    }
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
