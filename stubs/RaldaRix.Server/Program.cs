// Stand-in for the product's own server (not in the first commit), hosting Core's logic:
// plans and licences, feature flags, the public directory and the verification register.
using RaldaRix.Server;

var app = ServerApp.Build(args);
app.Run();
