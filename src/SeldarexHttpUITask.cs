/*
 * Data for a queued UI task: kind, XML or its URL, filename, message.
 */
using System;

namespace IxriVan
{
    class SeldarexHttpUiTask
    {
        public UiTaskKind Kind;
        public String XmlUrl;
        public String Xml;
        public String Filename;
        public String Message;
    }

}
