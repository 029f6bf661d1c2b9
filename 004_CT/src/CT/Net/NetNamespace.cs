// The namespace of the network layer (WebManager and the service clients), which the core imports.
namespace CT.Net { }
