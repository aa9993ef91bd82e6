// Stand-in for the RenroTix cloud service (not the real one); see StandIn.cs.
RenroTixServer.StandIn.Build(args).Run();
