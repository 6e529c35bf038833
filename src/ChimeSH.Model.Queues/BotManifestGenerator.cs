/*
 * Builds Teams app packages for a queue: zip archives that each hold a color icon, an outline icon
 * and a manifest.json. Manifests come either from a stored file under ./AppManifests or from a
 * template whose placeholders are filled from the queue definition and bot credentials.
 * MakeBotPackages and MakeBotManifests make one package for the queue's own credentials and one
 * more per alias. MakeBotManifests nests those zips inside one outer zip. Icons are looked up in a
 * fixed order of app-specific files, uploaded per-queue files and defaults. A generated outline
 * icon is written back to disk, so later calls reuse it.
 */
using ChimeSH.Modules;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using log4net;
using Chime.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ChimeSH.Model.Queues
{
    using QueueRecord = DataLayer.DTOs.QueueRecord;
	public static class BotManifestGenerator
	{
		private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private const string ManifestTemplatePath = @"./Content/bot-manifest.json";
		private const string ManifestFilename = "manifest.json";
		private const string OutlineIconFilename = "outline.png";
		private const string IconFilename = "color.png";

		private const string DefaultQueueImagePath = @"./Content/images/color.png";
		private const string DefaultQueueOutlinePath = @"./Content/images/outline.png";

		#region Public Methods
		/// <summary>
		/// Uses the stored manifest text unchanged and passes packageId on, so icons named after
		/// the package ID are tried before the queue's own images.
		/// </summary>
		public static BotPackage MakeBotPackage ( int queueId, string packageId )
		{
			var manifestFile = Path.Combine("./AppManifests", packageId + ".json");
			if (File.Exists(manifestFile))
			{
				Log.Info("Loading manifest from " + manifestFile);
				var manifest = File.ReadAllText(manifestFile);

				var stream = CreateBotPackage(queueId, manifest, packageId);
				stream.Position = 0; //reset to start; otherwise filesize reports as 0

				return new BotPackage { Manifest = JObject.Parse(manifest), Zip = stream };
			}

			throw new FileNotFoundException("No manifest file found for Teams app "+packageId, packageId + ".json");
		}

		/// <summary>
		/// Returns the queue's own package first and then one per alias, in alias order. For
		/// example, a queue named "Help Desk" with two aliases yields "Help Desk", "Help Desk
		/// Channel 1" and "Help Desk Channel 2". All of them share nowTicks and so share one
		/// version string.
		/// </summary>
		public static List<BotPackage> MakeBotPackages ( int queueId, long nowTicks )
		{
			var queueDef = EngineData.Instance.GetQueueDefinition( queueId );
			var creds = AlertData.Instance.GetLoginCredentialsForQueue( queueId );
			var aliases = AlertData.Instance.GetAliasesFor( queueId );

			var packages = new List<BotPackage>();

			var botAppName = queueDef.Name;
			var manifest = BuildManifestFile( creds, queueDef, botAppName, nowTicks );
			
			var stream = CreateBotPackage( queueId, manifest, null );
			stream.Position = 0;//reset to start otherwise filesize reports as 0

			packages.Add( new BotPackage { Manifest = JObject.Parse( manifest ), Zip = stream } );

			for ( int i=0; i<aliases.Count; i++ )
			{
				var alias = aliases[i];
				var appName = string.Format( "{0} Channel {1}", botAppName, i + 1 );
				manifest = BuildManifestFile( alias, queueDef, appName, nowTicks );
				
				stream = CreateBotPackage( queueId, manifest, null );
				stream.Position = 0;

				packages.Add( new BotPackage { Manifest = JObject.Parse( manifest ), Zip = stream } );
			}

			return packages;
		}

		

		/// <summary>
		/// The outer archive is created with leaveOpen true so outStream survives its disposal. The
		/// position is left where writing ended, so a reader must rewind before reading.
		/// </summary>
		public static MemoryStream MakeBotManifests ( int queueId )
		{
			var queueDef = EngineData.Instance.GetQueueDefinition( queueId );
			var creds = AlertData.Instance.GetLoginCredentialsForQueue( queueId );
			var aliases = AlertData.Instance.GetAliasesFor( queueId );

			var outStream = new MemoryStream();

			var nowTicks = DateTime.Now.Ticks;

			using ( var archive = new ZipArchive( outStream, ZipArchiveMode.Create, true ) )
			{
				var appName = queueDef.Name;
				// Characters that are invalid in file names become underscores, so "Sales/Support"
				// gives "Sales_Support". This cleaned name is also the bot name written into each
				// manifest.
				appName = string.Join( "_", appName.Split( Path.GetInvalidFileNameChars() ) );

				using ( var zipEntryStream = archive.CreateEntry( appName + ".zip" ).Open() )
				{
					//this must be kept in-scope while outStream is still being used 
					// because CopyTo doesn't work when the source is disposed else.
					var tempStream = CreateBotPackage( queueId, creds, queueDef, appName, nowTicks );
					tempStream.Position = 0; //reset to start otherwise filesize reports as 0
					tempStream.CopyTo( zipEntryStream );
				}

				for ( int i = 0; i < aliases.Count; i++ )
				{
					var alias = aliases[i];
					using ( var zipEntryStream = archive.CreateEntry( string.Format( "{0} Channel {1}.zip", appName, i + 1 ) ).Open() )
					{
						//this must be kept in-scope while outStream is still being used 
						// because CopyTo doesn't work when the source is disposed else.
						var tempStream = CreateBotPackage( queueId, alias, queueDef, string.Format( "{0} Channel {1}", appName, i+1 ), nowTicks );
						tempStream.Position = 0; //reset to start otherwise filesize reports as 0
						tempStream.CopyTo( zipEntryStream );
					}
				}
			}

			return outStream;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The archive must be disposed before the stream is read, because the zip's central
		/// directory is written only on disposal; leaveOpen keeps the MemoryStream usable
		/// afterwards.
		/// </summary>
		public static MemoryStream CreateBotPackage ( int queueId, string manifest, string manifestId )
		{
			var result = new MemoryStream();
			using ( var archive = new ZipArchive( result, ZipArchiveMode.Create, true ) )
			{
				CreateBotThumbnail( archive, queueId, manifestId );
				CreateBotOutline( archive, queueId, manifestId );

				CreateManifest( archive, manifest );
			}
			return result;
		}

		/// <summary>
		/// Same layout as the manifest-text overload, but it builds the manifest from the template
		/// and always uses the queue-folder and default icons, since manifestId is null.
		/// </summary>
		private static MemoryStream CreateBotPackage ( int queueId, QueueLoginCredentials creds, QueueRecord queueDef, string botAppName, long nowTicks )
		{
			var result = new MemoryStream();
			using ( var archive = new ZipArchive( result, ZipArchiveMode.Create, true ) )
			{
				CreateBotThumbnail( archive, queueId, null );
				CreateBotOutline( archive, queueId, null );

				CreateManifest( archive, creds, queueDef, botAppName, nowTicks );
			}
			return result;
		}

		private static void CreateManifest ( ZipArchive zip, string manifest )
		{
			using ( var zipEntryStream = zip.CreateEntry( ManifestFilename ).Open() )
			{
				// The manifest goes into the entry as UTF-8 bytes.
				var manifestStream = new MemoryStream( Encoding.UTF8.GetBytes( manifest ) );
				manifestStream.CopyTo( zipEntryStream );
			}
		}

		private static void CreateManifest ( ZipArchive zip, QueueLoginCredentials creds, QueueRecord queueDef, string botAppName, long nowTicks )
		{
			using ( var zipEntryStream = zip.CreateEntry( ManifestFilename ).Open() )
			{
				var manifest = BuildManifestFile( creds, queueDef, botAppName, nowTicks );
				var manifestStream = new MemoryStream( Encoding.UTF8.GetBytes( manifest ) );
				manifestStream.CopyTo( zipEntryStream );
			}
		}

		/// <summary>
		/// Fills the template by plain string replacement. Values placed inside JSON strings are
		/// escaped with JsonEscape, while $BOTID$, $VERSION$ and the three settings URLs are
		/// inserted raw. When tabs are enabled, the result is parsed and re-serialized.
		/// </summary>
		public static string BuildManifestFile ( QueueLoginCredentials creds, QueueRecord queueDef, string botAppName, long nowTicks )
		{
			var version = typeof( ChimeService ).Assembly.GetName().Version;

			var manifest = File.ReadAllText( ManifestTemplatePath );
			manifest = manifest.Replace( "$BOTID$", creds.BotId );
			// Spaces are removed before escaping, so "Help Desk Channel 1" becomes
			// "HelpDeskChannel1".
			manifest = manifest.Replace( "$PACKAGE$", JsonEscape( botAppName.Replace(" ", "") ) );
			manifest = manifest.Replace( "$BOTNAME$", JsonEscape( botAppName ) );

			// Math.Min keeps Substring within range, so names of 30 characters or fewer pass
			// through whole.
			var shortBotAppName = botAppName.Substring( 0, Math.Min( botAppName.Length, 30 ) );
			manifest = manifest.Replace( "$BOTNAME_SHORT$", JsonEscape( shortBotAppName ) );

			var description = "Queue: " + queueDef.Name + "\r\n" +
							  "Associated Team: " + queueDef.TeamsChannel?.ChannelName + "\r\n" +
							  "Bot Name: " + creds.Username + "\r\n" +
							  "Bot ID: " + creds.BotId + "\r\n" +
							  "\r\n";
			// An empty or null queue description falls back to the bot app name after the header
			// lines.
			description += !string.IsNullOrEmpty( queueDef.Description ) ? queueDef.Description : botAppName;
			// The whole multi-line text is escaped once, so each CRLF becomes \r\n inside the JSON
			// string.
			description = JsonEscape( description );

			var shortDescription = botAppName + " (" + creds.BotId + ")";
			// Capped at 80 characters the same way as the short name.
			shortDescription = shortDescription.Substring( 0, Math.Min( shortDescription.Length, 80 ) );

			manifest = manifest.Replace("$DESCRIPTION_SHORT$", JsonEscape( shortDescription ));
			manifest = manifest.Replace( "$DESCRIPTION$", description );

			var appVersion = version.ToString(3) + "." + nowTicks.ToString();
			manifest = manifest.Replace( "$VERSION$", appVersion );

			manifest = manifest.Replace( "$WEBSITE_URL$", ChimeSettings.BotManifest.WebsiteUrl );
			manifest = manifest.Replace( "$PRIVACY_URL$", ChimeSettings.BotManifest.PrivacyUrl );
			manifest = manifest.Replace( "$TERMS_OF_USE_URL$", ChimeSettings.BotManifest.TermsOfUseUrl );

			
			// Insert static tabs if selected
			if ( queueDef.Tabs != TeamsAppTabs.None )
			{
				var parsedManifest = JsonConvert.DeserializeObject<Manifest>( manifest );
				// Each tab is a separate flag bit, so both tabs are added when both bits are set.
				if ( (queueDef.Tabs & TeamsAppTabs.SeekerLandingPage) == TeamsAppTabs.SeekerLandingPage )
				{
					parsedManifest.StaticTabs.Add( new StaticTab
					{
						EntityId = Guid.NewGuid().ToString(),
						Name = "Landing Page",
						ContentUrl = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/Tabs/Queue/{queueDef.QueueID}",
						WebsiteUrl = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/Tabs/Queue/{queueDef.QueueID}",
						Scopes = new List<string> { "personal" }
					} );
				}

				if ( ( queueDef.Tabs & TeamsAppTabs.ExpertGuestDashboard ) == TeamsAppTabs.ExpertGuestDashboard )
				{
					parsedManifest.StaticTabs.Add( new StaticTab
					{
						EntityId = Guid.NewGuid().ToString(),
						Name = "Chat History",
						ContentUrl = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/Tabs/GuestDashboard/{queueDef.QueueID}/",
						WebsiteUrl = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/Tabs/GuestDashboard/{queueDef.QueueID}/",
						Scopes = new List<string> { "personal" }
					} );
				}

				// The server name is added to the valid domains so the tab pages under it can
				// load.
				parsedManifest.ValidDomains.Add( ChimeSettings.WebServer.GetFQDN() );
				manifest = JsonConvert.SerializeObject( parsedManifest, Formatting.Indented );
			}

			return manifest;
		}

		/// <summary>
		/// JsonConvert.ToString returns a quoted JSON literal, and the outer quotes are cut off so
		/// the text fits inside the template's quotes. For example, a "b" becomes a \"b\". Null is
		/// treated as empty.
		/// </summary>
		private static string JsonEscape ( string value )
		{
			var quoted = JsonConvert.ToString( value ?? string.Empty );
			return quoted.Substring( 1, quoted.Length - 2 );
		}

		/// <summary>
		/// Saves the outline image as PNG into a buffer, then copies it from the start into the zip
		/// entry.
		/// </summary>
		private static void CreateBotOutline ( ZipArchive zip, int queueId, string manifestId )
		{
			using ( var zipEntryStream = zip.CreateEntry( OutlineIconFilename ).Open() )
			{
				var img = GetQueueOutlineImage( queueId,  manifestId);

				var stream = new MemoryStream();
				img.Save( stream, ImageFormat.Png );
				stream.Position = 0;
				stream.CopyTo( zipEntryStream );
			}
		}

		/// <summary>
		/// Returns a found outline icon unchanged. Otherwise it derives one from the color image by
		/// shrinking it to 32×32 and making it monochrome, then saves it as
		/// Queues_Icons/{queueId}.png so that GetQueueIcon finds it next time. That cache file is
		/// keyed by queue ID only, whichever color image it came from.
		/// </summary>
		public static Image GetQueueOutlineImage(int queueId, string manifestId)
		{
			var image = GetQueueIcon(queueId, manifestId);
			if (image == null)
			{
				//first time we're seeing this icon, resize it
				image = GetQueueImage(queueId, manifestId);
				// Nearest-neighbour scaling keeps exact pixel colors, which matters because
				// MakeMonochrome matches the background by exact color equality; smoothed edge
				// pixels would not match and would turn white.
				image = ResizeImage(image, 32, 32, false);
				image = MakeMonochrome(image);

				//save it for next time
				Directory.CreateDirectory("Content/Images/Queues_Icons");
				image.Save(Path.Combine("Content/Images/Queues_Icons", String.Format("{0}.png", queueId)));
			}
			return image;
		}

		/// <summary>
		/// Treats the top-left pixel as the background color: pixels equal to it become transparent
		/// and all others become white. An image with a white logo on a blue field gives a white
		/// logo on transparency. The input must be a Bitmap; any exception is logged and a new
		/// 32×32 bitmap is returned.
		/// </summary>
		private static Image MakeMonochrome ( Image img )
		{
			try
			{
				var bitmap = (Bitmap)img;
				var refColor = bitmap.GetPixel( 0, 0 );
				for ( int y = 0; y < bitmap.Height; y++ )
				{
					for ( int x = 0; x < bitmap.Width; x++ )
					{
						var px = bitmap.GetPixel( x, y );
						if ( px == refColor )
						{
							px = Color.Transparent;
						}
						else
						{
							px = Color.White;
						}
						bitmap.SetPixel( x, y, px );
					}
				}
				return bitmap;
			}
			catch ( Exception e )
			{
				Log.Error( $"Exception in {e.TargetSite.Name}: {e.Message}", e );
				var output = new Bitmap(32, 32);
				var g = Graphics.FromImage(img);
				g.Clear(Color.White);
				return output;
			}
		}

		/// <summary>
		/// Writes the color icon stream into the zip entry after rewinding it, since
		/// GetQueueImageStream returns it positioned at the end of the written PNG.
		/// </summary>
		private static void CreateBotThumbnail ( ZipArchive zip, int queueId, string manifestId )
		{
			using ( var zipEntryStream = zip.CreateEntry( IconFilename ).Open() )
			{
				var stream = GetQueueImageStream( queueId,  manifestId);
				stream.Position = 0;
				stream.CopyTo( zipEntryStream );
			}
		}



		/// <summary>
		/// Queue IDs of zero or below get the default photo bytes as they are, with no resizing.
		/// </summary>
		private static Stream GetQueueImageStream ( int queueId, string manifestId )
		{
			if ( queueId <= 0 ) //-1 == Chat With Support
			{
				return new MemoryStream(UtilityModule.DefaultQueuePhoto.Photo);
			}

			// The image is shrunk to 96×96 and drawn at (48, 48), which centres it on the 192×192
			// canvas because (192 − 96) / 2 = 48.
			var img = ResizeImage( GetQueueImage( queueId, manifestId ), 96, 96 );

			var full = new Bitmap( 192, 192 );
			using ( var g = Graphics.FromImage( full ) )
			{
				using ( var b = new SolidBrush( Color.FromArgb( 0, 0, 0, 0 ) ) )
				{
					g.FillRectangle( b, 0, 0, 192, 192 );
				}
				g.DrawImage( img, 48, 48 );
			}

			var outStream = new MemoryStream();
			full.Save( outStream, ImageFormat.Png );
			return outStream;
		}

		/// <summary>
		/// Tries, in order, the app-specific color PNG, then the first uploaded file named
		/// {queueId}.* and finally the default image loaded up front. The pattern "5.*" matches
		/// "5.png" but not "15.png". If several files match, the first one GetFiles returns is
		/// used.
		/// </summary>
		private static Image GetQueueImage(int queueId, string manifestId)
		{
			var image = Image.FromFile( DefaultQueueImagePath ); //set fallback

			// If there's an app-manifest-specific image, use it
			var appManifestImage = Path.Combine( "./AppManifests", manifestId + "_color.png" );
			Log.Info( $"Trying to find color icon {appManifestImage}" );
			if ( File.Exists( appManifestImage ) )
			{
				try
				{
					Log.Debug( $"Found color icon: {appManifestImage}" );
					image = Image.FromFile( appManifestImage );
					return image;
				}
				catch ( Exception e )
				{
					Log.Error( $"Exception in {e.TargetSite.Name}: {e.Message}", e );
				}
			}

			if (Directory.Exists("Content/Images/Queues")) //if this directory exists, we've uploaded custom icons
			{
				try
				{
					var imgPath = Directory.GetFiles("Content/Images/Queues", queueId.ToString() + ".*").FirstOrDefault();
					if (imgPath != null)
					{
						Log.Debug($"Found color icon: {imgPath}");
						image = Image.FromFile(imgPath);
					}
				}
				catch (Exception e)
				{
					Log.Error($"Exception in {e.TargetSite.Name}", e);
				}
			}

			return image; //fallback in case nothing was found
		}



		/// <summary>
		/// Follows the same lookup order as GetQueueImage but has no default, returning null when
		/// no file is found so the caller knows to generate an outline.
		/// </summary>
		public static Image GetQueueIcon(int queueId, string manifestId)
		{
			Image image = null;

			// If there's an app-manifest-specific image, use it
			var appManifestImage = Path.Combine("./AppManifests", manifestId + "_outline.png");
			Log.Debug($"Trying to find outline icon {appManifestImage}");
			if (File.Exists(appManifestImage))
			{
				try
				{
					Log.Debug($"Found outline icon: {appManifestImage}");
					image = Image.FromFile(appManifestImage);
					return image;
				}
				catch (Exception e)
				{
					Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
				}
			}

			if ( Directory.Exists( "Content/Images/Queues_Icons" ) ) //if this directory exists, we've uploaded custom icons
			{
				try
				{
					var imgPath = Directory.GetFiles( "Content/Images/Queues_Icons", queueId.ToString() + ".*" ).FirstOrDefault();
					if ( imgPath != null )
					{
						Log.Debug($"Found outline icon: {imgPath}");
						image = Image.FromFile( imgPath );
					}
				}
				catch ( Exception e )
				{
					Log.Error( $"Exception in {e.TargetSite.Name}", e );
				}
			}

			return image;
		}

		/// <summary>
		/// Stretches the image to exactly width×height without keeping its aspect ratio. If drawing
		/// throws, the error is logged and the blank or partly drawn bitmap is still returned.
		/// </summary>
		private static Image ResizeImage ( Image image, int width, int height, bool interpolate = true )
		{
			var destRect = new Rectangle(0, 0, width, height);
			var destImage = new Bitmap(width, height);

			try
			{
				destImage.SetResolution( image.HorizontalResolution, image.VerticalResolution );

				using ( var graphics = Graphics.FromImage( destImage ) )
				{
					graphics.CompositingMode = CompositingMode.SourceCopy;
					graphics.CompositingQuality = CompositingQuality.HighQuality;

					if ( interpolate )
					{
						graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						graphics.SmoothingMode = SmoothingMode.HighQuality;
						graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
					}
					else
					{
						graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
						graphics.SmoothingMode = SmoothingMode.None;
						graphics.PixelOffsetMode = PixelOffsetMode.None;
					}

					using ( var wrapMode = new ImageAttributes() )
					{
						// Mirrors the source past its edges so the border pixels are not blended
						// with empty space during scaling.
						wrapMode.SetWrapMode( WrapMode.TileFlipXY );
						graphics.DrawImage( image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode );
					}
				}
			}
			catch ( Exception e )
			{
				Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e );
			}
			
			return destImage;
		}
		
		#endregion
	}
}
