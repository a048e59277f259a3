using System;
using System.Windows.Forms;

namespace PDTClient
{
  static class Program
  {
    /// <summary>
    /// Главная точка входа для приложения.
    /// </summary>
    [MTAThread]
    static void Main()
    {
      // Blocks until the main form closes.
      Application.Run(new MainForm());
    }
  }
}
