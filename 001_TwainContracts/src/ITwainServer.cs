namespace Twain.Contracts
{
  using System.ServiceModel;

  [ServiceContract]
  public interface ITwainServer
  {
    /// <summary>
    /// Membuat array data source dari twain source yang tersedia di sistem
    /// </summary>
    [OperationContract]
    string[] GetDataSources();

    /// <summary>
    /// Path is returned as a string; long paths are why the binding raises MaxStringContentLength.
    /// </summary>
    [OperationContract]
    string GetTransferFolder(string twainSourceName);

    [OperationContract]
    TwainSourceStatus GetStatus(string twainSourceName);

    /// <summary>
    /// Mengakuisisi TWAIN source, kemudian mengembalikan array hasil gambarnya
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TwainSourceInRescueFault))]
    string[] Acquire(string twainSourceName, System.IntPtr windowHandle, AcquisitionOptions acquisitionOptions);
  }
}
