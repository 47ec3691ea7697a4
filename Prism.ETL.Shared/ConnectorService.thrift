// The management service of the connectors container: add, update, remove and list connectors, sync with
// discovery, close a data session. The C# beside it (ConnectorService.cs) is written by hand to this IDL.
namespace netstd Fenbeno.Connectors.Container.Management
namespace py connector_management

struct ConnectorInfo {
  1: string Provider,
  2: string Version,
  3: string AssemblyName,
  4: string AssemblyFileName,
  5: string Folder
}

exception AddConnectorException {
  1: string Why
}

exception UpdateConnectorException {
  1: string Why
}

exception RemoveConnectorException {
  1: string Why
}

exception SyncException {
  1: string Why
}

service ConnectorService {
  // descrFile: the connector's JSON package descriptor; its folder is the connector folder
  void Add(1: string descrFile) throws (1: AddConnectorException ace),
  void Update(1: string descrFile) throws (1: UpdateConnectorException uce),
  void Remove(1: string provider) throws (1: RemoveConnectorException rce),
  list<ConnectorInfo> List(),
  void Sync() throws (1: SyncException se),
  void Close(1: string sessionId),
  void BeginTrace(),
  void EndTrace()
}
