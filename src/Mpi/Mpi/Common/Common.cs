/*
 * Data-contract classes for what travels between nodes: Requisite holds the routing fields
 * (source, destination, tag, comm name, timeout), and Message adds an Object payload. The
 * DataMember attributes sit on the private fields, so serialization reads and writes the fields
 * directly, and the properties are plain accessors over them.
 */
using System;
using System.Runtime.Serialization;

namespace Mpi
{
    [DataContract]
    public class Requisite
    {
        [DataMember]
        private int source;
        [DataMember]
        private int destination;
        [DataMember]
        private string tag;
        [DataMember]
        private string comm;
        [DataMember]
        private TimeSpan timeout;

        public TimeSpan Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public string Comm
        {
            get { return comm; }
            set { comm = value; }
        }

        public int Source
        {
            get { return source; }
            set { source = value; }
        }

        public int Destination
        {
            get { return destination; }
            set { destination = value; }
        }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public Requisite()
            : base()
        {

        }
    }


    [DataContract]
    public class Message : Requisite
    {
        [DataMember]
        private Object data;

        public Object Data
        {
            get { return data; }
            set { data = value; }
        }

        public Message()
            : base()
        {

        }
    }
}
