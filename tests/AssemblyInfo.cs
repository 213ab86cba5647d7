// The platform's settings are process-wide, as the connector reads them, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
