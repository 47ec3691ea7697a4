# A Python client generated from the container's IDL (thrift --gen py) calling the C# services: the data service on a
# plain socket (binary, then compact protocol), the management service framed and binary.
# Usage: client.py GEN_DIR DATA_PORT COMPACT_DATA_PORT MGMT_PORT
import sys
sys.path.insert(0, sys.argv[1])
from thrift.protocol import TBinaryProtocol, TCompactProtocol
from thrift.transport import TSocket, TTransport
from prism_etl_shared import DataReaderService
from prism_etl_shared.ttypes import *
from connector_management import ConnectorService

def read_orders(client):
    parameters = ConnectionParameters(Parameters={'ProviderType': 'csv', 'Password': 'secret'})
    where = EtlWhereColumn(ColumnName='Updated', Operator=EtlComparisonOperator.LessThan, ExpectedValueTimeStamp=1500000000000)
    print(client.Open(parameters, EtlQuery(Schema='dbo', Table='Orders', Columns=[EtlColumnSchema(ColumnName='Id', DbType=8)], WhereColumn=where)))
    block = client.ReadNextDataBlock('session-csv')
    print(block.HasMore, block.HasData, block.Values[:4].hex())
    table = client.GetAllTablesSchema('s', 'sales')[0]
    print(table.TableName, table.Relations[0].ParentTable, table.Columns[0].ColumnName, table.Columns[0].DbType)
    print(client.GetTableSchema('s', 'dbo', 'Orders', None, True).TableType)
    try:
        client.TestConnection(ConnectionParameters(Parameters={'Password': 'guess'}))
    except InvalidParametersException as e:
        print('InvalidParametersException', e.ErrorCode, e.ErrorMessage, e.WrongParameter)
    try:
        client.ReadNextDataBlock('expired')
    except TimedOutException:
        print('TimedOutException')

for port, protocol in ((sys.argv[2], TBinaryProtocol.TBinaryProtocol), (sys.argv[3], TCompactProtocol.TCompactProtocol)):
    transport = TTransport.TBufferedTransport(TSocket.TSocket('127.0.0.1', int(port)))
    transport.open()
    read_orders(DataReaderService.Client(protocol(transport)))
    transport.close()

transport = TTransport.TFramedTransport(TSocket.TSocket('127.0.0.1', int(sys.argv[4])))
transport.open()
for info in ConnectorService.Client(TBinaryProtocol.TBinaryProtocol(transport)).List():
    print(info.Provider, info.Version)
transport.close()
