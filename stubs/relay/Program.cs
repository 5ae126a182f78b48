// Stand-in for the hosted Norsabex relay; see Relay.cs.
RelayStandIn.Relay.Build(args).Run();
