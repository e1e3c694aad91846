// Stand-in server: starts the web API that the desktop program calls (see StandInServer.cs).
CynoTo.StandIn.StandInServer.Start(args).Run();
