/*
 * Contract for the pool of experts: active expert records and the URIs of archived experts.
 * IEngineData extends it.
 */
using System.Collections.Generic;
using DataLayer.DTOs;

namespace DataLayer
{
    public interface IExpertPoolData
    {
	    List<ExpertRecord> GetActiveExperts();
	    List<string> ArchivedExpertUris();
    }
}
