namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// The stage settled: none of its axes is busy any more.
	/// </summary>
	public delegate void MTBStageSettledHandler();
}
