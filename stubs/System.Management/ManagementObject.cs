// Stand-in for WMI (System.Management), which Mono leaves unimplemented: WMI objects as property
// bags, and the collection a query returns.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject()
        {
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException(ManagementStatus.NotFound, "Not found: " + propertyName);
                }
                return value;
            }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// This Dispose does nothing, whereas the real collection's Dispose releases the underlying
        /// WMI objects.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Only three status codes are declared here; the real enum defines many more.
    /// </summary>
    public enum ManagementStatus
    {
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidClass = unchecked((int)0x80041010)
    }

    public class ManagementException : SystemException
    {
        private readonly ManagementStatus errorCode;

        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }

        public ManagementStatus ErrorCode
        {
            get { return errorCode; }
        }

        public ManagementBaseObject ErrorInformation
        {
            get
            {
                // Builds a new object on each read holding only Description, unlike the real
                // property, which returns WMI's extended status object.
                ManagementBaseObject information = new ManagementBaseObject();
                information["Description"] = Message;
                return information;
            }
        }
    }
}
