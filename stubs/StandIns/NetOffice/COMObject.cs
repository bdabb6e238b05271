// Stand-in for NetOffice and MS Access (neither can be had here): the base of the wrappers. A
// wrapper made from another one's UnderlyingObject shares its state, as NetOffice's wrappers share
// the COM object.
using System;

namespace NetOffice
{
    public class COMObject : IDisposable
    {
        public COMObject(COMObject parentObject, object comProxy)
        {
            UnderlyingObject = comProxy;
        }

        public object UnderlyingObject { get; private set; }

        public void Dispose() { }
    }
}
