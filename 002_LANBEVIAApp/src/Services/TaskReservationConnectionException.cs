/*
 * An IOException with a fixed offline-capture message that wraps the failure which made the PC
 * unreachable.
 */
using System.IO;
namespace LANBEVIA.App.Services;
public sealed class TaskReservationConnectionException(Exception inner):IOException("PC unavailable. Offline capture remains possible.",inner);
