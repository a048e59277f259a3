/*
 * Event data that carries the alpha mode string a device raises with its alpha key press event.
 */
using System;

namespace PDTClient
{
    public class AlphaPressArgs : EventArgs
    {
        public AlphaPressArgs(string AlphaMode)
        {
            alpha_mode = AlphaMode;
        }

        public string AlphaMode
        {
            get { return alpha_mode; }
        }

        private string alpha_mode;
    }
}
