/*
 * Classifies the outcome of probing a register: readable, or one of five other outcomes.
 */
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public enum RegisterScanStatus
{
    Readable,
    IllegalAddress,
    Unsupported,
    Timeout,
    CommunicationError,
    ProtocolError
}
