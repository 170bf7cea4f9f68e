// Stand-in for AIdesk's relay server, which is not in this repository. It does the relay's work as
// MainViewModel expects it: registers devices (hello -> welcome), brokers a request (connect,
// challenge/auth, accept/decline), then passes sdp/ice and every binary payload between the two
// sides of a session, holding the session for a while when one side drops so that it can resume.
// Listens at http://localhost:8787 (ws://localhost:8787/ws) unless --urls or ASPNETCORE_URLS say
// otherwise; with AIDESK_ACCESS_TOKEN set, only hellos carrying that token are registered.
using AIdesk.Relay;

RelayServer.Build(args).Run();
