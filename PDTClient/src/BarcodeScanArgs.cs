/*
 * Event data that carries one scanned barcode string from the device to the form's scan handler.
 */
using System;

namespace PDTClient
{
    public class BarcodeScanArgs : EventArgs
    {
        public BarcodeScanArgs(string Barcode)
        {
            barcode = Barcode;
        }

        public string Barcode
        {
            get { return barcode; }
        }

        private string barcode;
    }
}
