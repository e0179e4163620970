// Host of the System.Management.Automation stand-in (stubs/PowerShell): runs the script read from standard input in
// real PowerShell (Microsoft.PowerShell.SDK) and writes one line a result: O (an output object's text), E (an error
// record) or X (the exception that stopped the script), then the text in base64.
using System;
using System.Management.Automation;
using System.Text;

class PsHost
{
    static void Write(char kind, object value) =>
        Console.WriteLine(kind + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(value?.ToString() ?? "")));

    static void Main()
    {
        using (PowerShell powerShell = PowerShell.Create())
        {
            powerShell.AddScript(Console.In.ReadToEnd());
            try
            {
                foreach (PSObject result in powerShell.Invoke()) Write('O', result);
                foreach (ErrorRecord error in powerShell.Streams.Error) Write('E', error);
            }
            catch (Exception e)
            {
                Write('X', e.Message);
            }
        }
    }
}
