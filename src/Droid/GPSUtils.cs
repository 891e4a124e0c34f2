using System;
using System.Linq;

namespace ZendaLia.Droid
{
    public static class GPSUtils
    {
        public enum DistanceUnit
        {
            Miles,
            Kilometers
        }

        /// <summary>
        /// Multiplies by π/180, so 180 becomes π.
        /// </summary>
        public static Double ToRadian(this Double value)
        {
            return Math.PI / 180 * value;
        }

        /// <summary>
        /// Great-circle distance in miles or kilometres, depending on unit. For example, (0,0) to
        /// (1,0) gives about 111.19 km, or 69.1 miles.
        /// </summary>
        public static Double HaversineDistance(LatLng coord1, LatLng coord2, DistanceUnit unit)
        {            
            // Radius of the earth
            Double earthRadius = (unit == DistanceUnit.Miles) ? 3960 : 6371;

            Double lat = (coord2.Latitude - coord1.Latitude).ToRadian();
            Double lng = (coord2.Longitude - coord1.Longitude).ToRadian();
            Double h1 = Math.Sin(lat / 2) * Math.Sin(lat / 2) +
                        Math.Cos(coord1.Latitude.ToRadian()) * Math.Cos(coord2.Latitude.ToRadian()) *
                        Math.Sin(lng / 2) * Math.Sin(lng / 2);
            // Min(1, …) stops rounding from pushing the Asin argument above 1, which would return
            // NaN for nearly opposite points.
            Double h2 = 2 * Math.Asin(Math.Min(1, Math.Sqrt(h1)));

            return earthRadius * h2;
        }
    }

    public class LatLng
    {
        // north-south position
        public double Latitude { get; set; }

        // east-west position
        public double Longitude { get; set; }

        public LatLng(double lat, double lng)
        {
            Latitude = lat;
            Longitude = lng;
        }
    }
    /// <summary>
    /// IsBound is not set by the constructor. It stays false until the code that holds the binder
    /// sets it.
    /// </summary>
    public class GPSServiceBinder : Android.OS.Binder
    {
        protected GPSService LocService;

        /// <summary>
        /// Returns GPSService instance, to allow the client to call a public method on the Service
        /// </summary>
        public GPSService Service { get { return LocService; } }

        /// <summary>
        /// IsBound flag shows the binding status of the service.
        /// Returns True if Service is bound to a client. False otherwise.
        /// </summary>
        public bool IsBound { get; set; }

        /// <summary>
        /// Constructor of GPSServiceBinder
        /// </summary>
        /// <param name="service"></param>
        public GPSServiceBinder(GPSService service)
        {
            LocService = service;
        }
    }
}
