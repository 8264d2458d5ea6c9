// Stand-in for BCS5's Data Connector; see DataConnectorServer.
Bcs5StandIn.DataConnectorServer.Create(args).Run();
