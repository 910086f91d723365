// Does the POS's part: calls StartBlocox with the values given on the command line, then prints what MessagePdv()
// returns until it is empty.
// Arguments: windowsAuthentication user password server database store terminal equipment appVersion credential
//            startDate (yyyy-MM-dd) [fileType: 0 both, 1 Redução Z, 2 stock]
using System;
using Beltaro.BlocoX;

Main blocox = new Main();
blocox.StartBlocox(bool.Parse(args[0]), args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], DateTime.Parse(args[10]), args.Length > 11 ? int.Parse(args[11]) : 0);
for (string mensagem = blocox.MessagePdv(); mensagem != ""; mensagem = blocox.MessagePdv())
{
    Console.WriteLine(mensagem);
}
