internal interface IShadowPlayStatusQuery
{
    ShadowPlayStatusQueryResult TryQueryStatus();
}
