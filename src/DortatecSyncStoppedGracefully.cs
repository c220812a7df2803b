using System;

namespace QuabeLio;

/// <summary>Cooperative stop during a sync.</summary>
internal sealed class DortatecSyncStoppedGracefully : OperationCanceledException
{
}
