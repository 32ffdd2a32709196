/*
 * Binds one uploaded form file to a property named files.
 */
using Microsoft.AspNetCore.Http;

namespace API.Helpers
{
    public class FileUploadApi
    {
        public IFormFile files { get; set; }
    }
}
