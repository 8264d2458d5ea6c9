// Stand-in for the VELRATO club website's connect API; see VelratoServer.
VelratoStandIn.VelratoServer.Create(args).Run();
