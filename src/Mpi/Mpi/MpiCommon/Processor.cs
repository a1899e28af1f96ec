using System.Collections.Generic;

namespace Mpi
{
    // Processor is the delegate to be defined by user code to implement on each node of
    // the MPI parallel program.
    // When all the Processors return, the job is finished.
    // Each Processor can communicate with other Processors in the same MPI job, by sending and receiving messages from/to
    // their peers.
    // Each Processor receives comms, a dictionary containing a Comm object for each
    // communication session defined in the Process's own job.
    public delegate void Processor(IDictionary<string, Comm> comms);
}
