using System.Collections.Generic;
using System.Threading.Tasks;
using Galmeza.WebAPIClient;

namespace Telranix.Grades
{
    /// <summary>
    /// The districts the app offers, as the backend lists them.
    /// </summary>
    public partial class Districts : List<District>
    {
        public async Task LoadDistrictsAsync(APIClient apiClient)
        {
            AddRange(await apiClient.GetObjectAsync<List<District>>("Districts"));
        }
    }
}
