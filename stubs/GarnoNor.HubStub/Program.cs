// Stand-in for the learning hub's HTTP API (not product code). It serves the endpoints the
// GarnoNor client calls from in-memory state loaded from seed.json, so the client can be built,
// tried and tested without the real hub. `dotnet run` serves it on http://localhost:5080.
await GarnoNor.HubStub.HubStubServer.Build(args).RunAsync();
