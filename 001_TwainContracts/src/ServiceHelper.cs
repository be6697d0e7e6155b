namespace Twain.Contracts
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Channels;

  public static class ServiceHelper
  {
    public static Binding CreateBinding()
    {
        NetNamedPipeBinding binding = new NetNamedPipeBinding();
        binding.TransferMode = TransferMode.Buffered;
        // Buffered mode holds a whole message in memory, so MaxBufferSize must stay equal to
        // MaxReceivedMessageSize or receiving fails.
        binding.MaxReceivedMessageSize = 50 * 1024 * 1024; // 50MB. Temporary images can be large when scanning 24-bit TIFF's at 600dpi.
        binding.MaxBufferSize = 50 * 1024 * 1024; // 50 MB
        binding.OpenTimeout = TimeSpan.FromSeconds(15);
        // Long send and receive timeouts cover scans that wait on the user in the scanner dialog.
        binding.SendTimeout = TimeSpan.FromMinutes(60);
        binding.ReceiveTimeout = TimeSpan.FromMinutes(60);
        binding.ReaderQuotas.MaxStringContentLength = 256 * 1024; // 256 KB (transfer folders can have long path names)

        return binding;
    }
  }
}
