/*
 * Captures the game's main camera as a JPEG for a tool call, optionally moving the camera to a
 * top-down or orbit pose and boxing the entities that fall inside the frame. Start reads and
 * clamps the output size and defers the work to a one-shot job that runs Build. Build checks that
 * game data and the camera exist, builds a CaptureShot from the arguments, saves the camera state,
 * applies the shot and asks GameCamera for a screenshot. It then reads the PNG left in
 * GameMain.data.screenShot, projects entities while the capture pose is still active, and encodes
 * the image to JPEG with numbered boxes drawn in. The camera is restored in a finally block before
 * the JSON result is assembled, and the JPEG is returned as base64 beside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 截取游戏窗口画面，可选俯视/环绕机位，并在画面上标注可见实体。
    /// 图像以 mimeType/data/width/height 的形式随结果一起返回。
    /// </summary>
    internal sealed class CaptureViewTool : IGameToolHandler
    {
        /// <summary>
        /// Requested sizes are clipped to these bounds in Start, so a 1920×1080 request becomes
        /// 1600×900.
        /// </summary>
        const int MaxWidth = 1600;
        const int MaxHeight = 900;
        const int JpegQuality = 80;
        /// <summary>
        /// 2 MiB, compared with the raw JPEG length, not the base64 text, which is about a third
        /// larger.
        /// </summary>
        const int MaxImageBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Upper bound on marks kept by CollectMarks; the drawn boxes and the legend use only the
        /// first 20 of these.
        /// </summary>
        const int MaxVisibleEntities = 60;

        // 3×5 点阵数字字模，图上标注编号用。
        static readonly string[] DigitFont = new string[]
        {
            "111101101101111", // 0
            "010110010010111", // 1
            "111001111100111", // 2
            "111001111001111", // 3
            "101101111001001", // 4
            "111100111001111", // 5
            "111100111101111", // 6
            "111001001001001", // 7
            "111101111101111", // 8
            "111101111001111", // 9
        };

        public string Name { get { return "game_capture_view"; } }

        /// <summary>
        /// Fifteen seconds, in milliseconds.
        /// </summary>
        public int TimeoutMs { get { return 15000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // Missing values fall back to 1280×720; zero or negative values are also reset to
            // those defaults below, so a width of -5 becomes 1280.
            int width = args["width"].AsInt(1280);
            int height = args["height"].AsInt(720);
            if (width <= 0)
            {
                width = 1280;
            }
            if (height <= 0)
            {
                height = 720;
            }
            width = Math.Min(width, MaxWidth);
            height = Math.Min(height, MaxHeight);
            bool includeEntities = args["includeEntities"].AsBool(true);
            bool annotate = args["annotate"].AsBool(true);
            // The delegate captures the already clamped size and the raw args; view, centre and
            // camera parameters are only read from args when Build runs.
            return new OneShotJob(delegate { return Build(width, height, includeEntities, annotate, args); });
        }

        static GameToolJobResult Build(int width, int height, bool includeEntities, bool annotate, JsonValue args)
        {
            JsonValue data = JsonValue.NewObject();
            data.Set("width", width);
            data.Set("height", height);
            // Without game data there is nothing to capture, so only the requested size and an
            // availability flag are returned.
            GameData gameData = GameMain.data;
            if (gameData == null)
            {
                data.Set("available", false);
                data.Set("display", "游戏尚未就绪");
                return new GameToolJobResult { Data = data };
            }

            // 切换机位要改主相机的 transform/fov，只在星球场景（GameCamera.sceneIndex == 1）下允许。
            Camera mainCamera = GameCamera.main;
            if (mainCamera == null || GameCamera.instance == null)
            {
                data.Set("available", false);
                data.Set("reason", "camera_unavailable");
                data.Set("display", "取不到游戏主相机（可能正在加载或切场景）");
                return new GameToolJobResult { Data = data };
            }
            // Unknown or missing view names fall back to "player", which is allowed in every scene
            // because it leaves the camera untouched.
            string view = NormalizeView(args["view"].AsString("player"));
            if (view != "player" && GameCamera.sceneIndex != 1)
            {
                data.Set("available", false);
                data.Set("reason", "scene_not_supported");
                data.Set("display", "当前不在游戏场景（星图/编辑器/菜单），无法切换截图机位");
                return new GameToolJobResult { Data = data };
            }

            // Built before the camera state is saved; for "player" the shot just copies the
            // camera's current pose.
            CaptureShot shot = BuildShot(gameData, mainCamera, view, args);

            // 改机位一定要在 finally 里还原：哪怕截图或编码抛异常，相机也不能被留在俯视/环绕角度
            // （那等于把玩家的视角静默挪走了）。
            Vector3 savedPos = mainCamera.transform.position;
            Quaternion savedRot = mainCamera.transform.rotation;
            float savedFov = mainCamera.fieldOfView;
            int savedMask = mainCamera.cullingMask;
            RenderTexture savedTarget = mainCamera.targetTexture;
            // The active render texture is saved with the camera fields so the finally block can
            // put back whatever render target the capture leaves bound.
            RenderTexture savedActive = RenderTexture.active;

            byte[] jpeg = null;
            // Replaced by the decoded texture size on success, so the reported size is the image's
            // real size rather than the request.
            int outWidth = width;
            int outHeight = height;
            List<VisibleMark> marks = null;
            try
            {
                ApplyShot(mainCamera, shot);
                // Forces the projection to the requested ratio, so 1280×720 gives 1.777…,
                // independent of the window shape.
                mainCamera.aspect = (float)width / height;

                // A null return means success; an exception from the capture arrives here as its
                // message.
                string captureError = TryCaptureScreenshot(width, height);
                if (captureError != null)
                {
                    data.Set("available", false);
                    data.Set("reason", "capture_failed");
                    data.Set("display", "截图失败：" + captureError);
                    // Early returns inside try still run the finally block, so the camera is
                    // restored on every exit path.
                    return new GameToolJobResult { Data = data };
                }
                // Set again after the capture so WorldToViewportPoint in CollectMarks projects
                // with the requested ratio, whatever state the capture call left the camera in.
                mainCamera.aspect = (float)width / height;

                // Game data is read again from GameMain rather than the local copy, since the
                // screenshot bytes are left there by the capture call.
                byte[] png = GameMain.data != null ? GameMain.data.screenShot : null;
                if (png == null || png.Length == 0)
                {
                    data.Set("available", false);
                    data.Set("reason", "empty_frame");
                    data.Set("display", "没有取到画面（可能正在加载）");
                    return new GameToolJobResult { Data = data };
                }

                // 可见目标要用机位回退前的投影来算。
                marks = (annotate || includeEntities)
                    ? CollectMarks(gameData, width, height)
                    : new List<VisibleMark>();

                // Decoding, drawing and JPEG encoding happen while the capture pose is still
                // active, but they touch only pixels, not the camera.
                JpegResult encoded = EncodeJpeg(png, annotate, marks, width, height);
                if (encoded.Error != null)
                {
                    data.Set("available", false);
                    data.Set("reason", "encode_failed");
                    data.Set("display", encoded.Error);
                    return new GameToolJobResult { Data = data };
                }
                jpeg = encoded.Bytes;
                outWidth = encoded.Width;
                outHeight = encoded.Height;
            }
            finally
            {
                mainCamera.transform.position = savedPos;
                mainCamera.transform.rotation = savedRot;
                mainCamera.fieldOfView = savedFov;
                mainCamera.cullingMask = savedMask;
                mainCamera.targetTexture = savedTarget;
                // ResetAspect returns the camera to deriving its ratio from the screen, undoing
                // both explicit aspect assignments above.
                mainCamera.ResetAspect();
                RenderTexture.active = savedActive;
            }

            // Reached when an exception other than the handled ones left no bytes, or when
            // encoding produced an empty array.
            if (jpeg == null || jpeg.Length == 0)
            {
                data.Set("available", false);
                data.Set("reason", "encode_failed");
                data.Set("display", "画面编码失败");
                return new GameToolJobResult { Data = data };
            }
            // Example: a 3,145,728 byte JPEG is rejected and reported as 3072 KiB.
            if (jpeg.Length > MaxImageBytes)
            {
                data.Set("available", false);
                data.Set("reason", "image_too_large");
                data.Set("bytes", jpeg.Length);
                data.Set("display", "截图过大（" + (jpeg.Length / 1024) + " KiB），请降低分辨率");
                return new GameToolJobResult { Data = data };
            }

            JsonValue image = JsonValue.NewObject();
            image.Set("mimeType", "image/jpeg");
            image.Set("data", Convert.ToBase64String(jpeg));
            image.Set("width", outWidth);
            image.Set("height", outHeight);

            // Overwrites the requested size set at the top with the size of the image actually
            // returned.
            data.Set("width", outWidth);
            data.Set("height", outHeight);

            data.Set("available", true);
            data.Set("bytes", jpeg.Length);
            data.Set("view", view);

            // Read after the finally block, so location, forward and fov describe the restored
            // player camera; ApplyCameraInfo then writes the shot's view, centre, fov and yaw for
            // topdown and orbit.
            JsonValue cameraInfo = CameraInfo();
            ApplyCameraInfo(cameraInfo, view, shot);
            data.Set("camera", cameraInfo);

            if (includeEntities)
            {
                // Pixel coordinates in these rows were projected with the requested width and
                // height, and all kept marks (up to 60) are listed.
                data.Set("visibleEntities", MarkRows(marks, outWidth, outHeight, gameData.localPlanet));
            }
            if (annotate)
            {
                data.Set("annotated", true);
                // The legend's 1-based index matches the number drawn beside each box, since both
                // walk the same list in the same order up to 20.
                data.Set("legend", LegendRows(marks, outWidth, outHeight));
            }
            data.Set("display", "已截图 " + outWidth + "×" + outHeight + "（" + (jpeg.Length / 1024) + " KiB）");
            return new GameToolJobResult { Data = data, Image = image };
        }

        static string TryCaptureScreenshot(int width, int height)
        {
            try
            {
                // The game's own capture routine; its result is picked up afterwards from
                // GameMain.data.screenShot, not from a return value.
                GameCamera.CaptureScreenshot(width, height);
                return null;
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        /// <summary>截图是 PNG，画标注、压到 JPEG。</summary>
        static JpegResult EncodeJpeg(byte[] png, bool annotate, List<VisibleMark> marks, int width, int height)
        {
            Texture2D texture = null;
            try
            {
                // On failure texture stays null, so the finally block has nothing to destroy.
                if (!TryDecodePng(png, out texture))
                {
                    return new JpegResult { Error = "画面解码失败" };
                }
                // Drawing is skipped when nothing is in view, leaving the frame as captured.
                if (annotate && marks.Count > 0)
                {
                    DrawMarks(texture, marks, width, height);
                }
                // Uploads the edited pixel array without mipmaps and keeps the texture readable so
                // EncodeToJPG can still read it.
                texture.Apply(false, false);
                return new JpegResult
                {
                    Bytes = texture.EncodeToJPG(JpegQuality),
                    Width = texture.width,
                    Height = texture.height,
                    Error = null,
                };
            }
            finally
            {
                // 解码出的纹理用完即销毁。
                if (texture != null)
                {
                    // Object.Destroy is deferred by Unity until after the current frame's update,
                    // so the bytes already encoded are unaffected.
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        // ---------------------------------------------------------- 机位

        static string NormalizeView(string view)
        {
            // Exact, case-sensitive match; a null or "TopDown" argument yields "player".
            return view == "topdown" || view == "orbit" ? view : "player";
        }

        static CaptureShot BuildShot(GameData gameData, Camera cam, string view, JsonValue args)
        {
            // Top-down: height above the centre is held to 10–150 (default 60), fov to 20–90
            // (default 60), yaw is used unclamped; cameraHeight 200 becomes 150.
            if (view == "topdown")
            {
                string centerSource;
                Vector3 center = ResolveCaptureCenter(gameData, args, out centerSource);
                double height = Clamp(args["cameraHeight"].AsDouble(60), 10, 150);
                double yaw = args["yaw"].AsDouble(0);
                double fov = Clamp(args["fov"].AsDouble(60), 20, 90);
                return new CaptureShot
                {
                    View = view,
                    Center = center,
                    CenterSource = centerSource,
                    CameraPos = TopdownPosition(center, height),
                    CameraRot = TopdownRotation(center, yaw),
                    Fov = (float)fov,
                    Pitch = 90,   // 严格俯视：相机轴对齐星球径向
                    Yaw = yaw,
                    Distance = height,
                };
            }
            // Orbit: distance 10–500 (default 80), pitch 5–90 degrees (default 35), fov 20–90; yaw
            // is unclamped.
            if (view == "orbit")
            {
                string centerSource;
                Vector3 center = ResolveCaptureCenter(gameData, args, out centerSource);
                double distance = Clamp(args["distance"].AsDouble(80), 10, 500);
                double pitch = Clamp(args["pitch"].AsDouble(35), 5, 90);
                double yaw = args["yaw"].AsDouble(0);
                double fov = Clamp(args["fov"].AsDouble(60), 20, 90);

                Vector3 position;
                Quaternion rotation;
                ComputeOrbitPose(center, (float)distance, pitch, yaw, out position, out rotation);

                return new CaptureShot
                {
                    View = view,
                    Center = center,
                    CenterSource = centerSource,
                    CameraPos = position,
                    CameraRot = rotation,
                    Fov = (float)fov,
                    Pitch = pitch,
                    Yaw = yaw,
                    Distance = distance,
                };
            }
            // Center, CenterSource, Pitch, Yaw and Distance stay at their defaults; ApplyShot and
            // ApplyCameraInfo never read them for this view.
            return new CaptureShot
            {
                View = "player",
                CameraPos = cam.transform.position,
                CameraRot = cam.transform.rotation,
                Fov = cam.fieldOfView,
            };
        }

        static double Clamp(double value, double min, double max)
        {
            // A NaN fails both comparisons and is returned as is.
            return value < min ? min : (value > max ? max : value);
        }

        static Vector3 PlanetUp(Vector3 center)
        {
            // Treats the world origin as the planet's centre, so the local up is the direction
            // from origin to the point; points within 0.01 units of the origin fall back to world
            // up.
            return center.sqrMagnitude > 1e-4f ? center.normalized : Vector3.up;
        }

        static Vector3 TopdownPosition(Vector3 center, double height)
        {
            // Example: centre (0, 200, 0) and height 60 place the camera at (0, 260, 0).
            return center + PlanetUp(center) * (float)height;
        }

        /// <summary>相机朝向 = 看向星球径向；屏幕上的"北"绕向星球法线转 <paramref name="yaw"/> 度。</summary>
        static Quaternion TopdownRotation(Vector3 center, double yaw)
        {
            Vector3 up = PlanetUp(center);
            // For up (0, 1, 0) this cross product gives north = (0, 0, -1); when up is almost
            // along world right the product shrinks below 0.1 in length and world forward is used
            // instead.
            Vector3 north = Vector3.Cross(up, Vector3.right);
            if (north.sqrMagnitude < 1e-2f)
            {
                north = Vector3.Cross(up, Vector3.forward);
            }
            north.Normalize();
            // Looking along -up points the camera straight at the planet; the yaw-rotated north
            // becomes the top edge of the image.
            return Quaternion.LookRotation(-up, Quaternion.AngleAxis((float)yaw, up) * north);
        }

        static void ComputeOrbitPose(Vector3 center, float distance, double pitchDeg, double yawDeg, out Vector3 position, out Quaternion rotation)
        {
            Vector3 up = PlanetUp(center);
            // Unlike the top-down case, world forward is tried first and world right is the
            // fallback, so the two views can start yaw 0 from different horizontal directions.
            Vector3 north = Vector3.Cross(up, Vector3.forward);
            if (north.sqrMagnitude < 1e-2f)
            {
                north = Vector3.Cross(up, Vector3.right);
            }
            north.Normalize();
            // east is perpendicular to both north and up, giving the horizontal direction at yaw
            // 0.
            Vector3 east = Vector3.Cross(north, up).normalized;

            Vector3 horizontal = Quaternion.AngleAxis((float)yawDeg, up) * east;
            // Clamped again so callers other than BuildShot still get a pitch between 5 and 90.
            float clampedPitch = (float)Clamp(pitchDeg, 5, 90);
            float pitchRad = clampedPitch * Mathf.Deg2Rad;
            // Example: pitch 35 gives cos ≈ 0.819 and sin ≈ 0.574, so at distance 80 the camera
            // sits about 65.5 units out along the tangent plane and 45.9 units above it.
            Vector3 outward = (horizontal * Mathf.Cos(pitchRad) + up * Mathf.Sin(pitchRad)).normalized;

            position = center + outward * distance;
            // 地轴与视线几乎平行时 LookRotation 会退化，改用水平方向作为参考上轴。
            Vector3 referenceUp = clampedPitch >= 80f ? horizontal : up;
            // The camera looks back along -outward, straight at the centre point.
            rotation = Quaternion.LookRotation(-outward, referenceUp);
        }

        static void ApplyShot(Camera cam, CaptureShot shot)
        {
            if (shot.View == "player")
            {
                // The player view keeps the live camera pose; Build still sets the aspect
                // separately.
                return;
            }
            cam.transform.position = shot.CameraPos;
            cam.transform.rotation = shot.CameraRot;
            cam.fieldOfView = shot.Fov;
        }

        // ---------------------------------------------------------- PNG / JPEG

        static bool TryDecodePng(byte[] png, out Texture2D texture)
        {
            texture = null;
            try
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's own
                // dimensions.
                Texture2D decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!decoded.LoadImage(png))
                {
                    UnityEngine.Object.Destroy(decoded);
                    return false;
                }
                texture = decoded;
                return true;
            }
            catch
            {
                // Any exception is treated as a decode failure, so EncodeJpeg reports "decode
                // failed" instead of throwing.
                return false;
            }
        }

        // ---------------------------------------------------------- 相机信息

        static void ApplyCameraInfo(JsonValue info, string view, CaptureShot shot)
        {
            if (info == null || shot == null)
            {
                return;
            }
            info.Set("view", view);
            // For the player view only the view name is added; centre and shot parameters have no
            // meaning there.
            if (view != "topdown" && view != "orbit")
            {
                return;
            }
            info.Set("center", GameToolFormat.Location(GameMain.localPlanet, shot.Center));
            info.Set("centerSource", shot.CenterSource);
            info.Set("fov", GameToolFormat.Round(shot.Fov, 1));
            info.Set("yaw", GameToolFormat.Round(shot.Yaw, 0));
            if (view == "topdown")
            {
                // Topdown and orbit store their main length in the same Distance field, so it is
                // reported under a key that matches the view.
                info.Set("height", GameToolFormat.Round(shot.Distance, 1));
            }
            else
            {
                info.Set("distance", GameToolFormat.Round(shot.Distance, 1));
                info.Set("pitch", GameToolFormat.Round(shot.Pitch, 0));
            }
        }

        /// <summary>俯视/环绕机位的注视点：优先目标实体 → 显式 center 参数 → 玩家当前站位。</summary>
        static Vector3 ResolveCaptureCenter(GameData gameData, JsonValue args, out string source)
        {
            // An id of 0 or a missing argument skips the entity branch; a positive id must also
            // pass HasEntity on the current planet's factory.
            int entityId = args["entityId"].AsInt(0);
            PlanetData planet = gameData.localPlanet;
            if (entityId > 0 && planet != null && planet.factory != null && EntityToolUtil.HasEntity(planet.factory, entityId))
            {
                source = "entity";
                return planet.factory.entityPool[entityId].pos;
            }
            JsonValue center = args["center"];
            Vector3 point;
            if (GameToolFormat.TryReadPoint(planet, center, out point))
            {
                source = "explicit";
                return point;
            }
            source = "player";
            // Without a player the origin is used, which PlanetUp then maps to world up.
            return gameData.mainPlayer != null ? gameData.mainPlayer.position : Vector3.zero;
        }

        static JsonValue CameraInfo()
        {
            JsonValue info = JsonValue.NewObject();
            // Any exception while reading the camera is swallowed, so the caller may receive an
            // empty or partly filled object.
            try
            {
                Camera cam = GameCamera.main;
                if (cam == null)
                {
                    return info;
                }
                Vector3 pos = cam.transform.position;
                info.Set("location", GameToolFormat.Location(GameMain.localPlanet, pos));
                info.Set("forward", EntityToolUtil.Vec3(cam.transform.forward));
                info.Set("fov", GameToolFormat.Round(cam.fieldOfView, 1));
            }
            catch
            {
            }
            return info;
        }

        // ---------------------------------------------------------- 实体标注

        sealed class VisibleMark
        {
            public int Id;
            public int ProtoId;
            public string Name;
            public string Category;
            /// <summary>
            /// Pixel coordinates with the origin at the top-left of the requested width and height,
            /// as computed in CollectMarks.
            /// </summary>
            public int X;
            public int Y;
            public Vector3 Pos;
            /// <summary>
            /// Straight-line world distance from the camera at capture time, used as the sort key.
            /// </summary>
            public float Distance;
        }

        struct JpegResult
        {
            public byte[] Bytes;
            public int Width;
            public int Height;
            public string Error;           // null 表示成功
        }

        sealed class CaptureShot
        {
            public string View;
            public Vector3 Center;
            public string CenterSource;
            public Vector3 CameraPos;
            public Quaternion CameraRot;
            public float Fov;
            public double Pitch;
            public double Yaw;
            /// <summary>
            /// Height above the centre for topdown, camera distance for orbit; for topdown, Pitch
            /// is fixed at 90.
            /// </summary>
            public double Distance;
        }

        /// <summary>当前星球里落在画面内的实体，按与相机的距离由近到远。</summary>
        static List<VisibleMark> CollectMarks(GameData gameData, int width, int height)
        {
            List<VisibleMark> marks = new List<VisibleMark>();
            Camera cam = GameCamera.main;
            PlanetData planet = gameData.localPlanet;
            if (cam == null || planet == null || planet.factory == null)
            {
                return marks;
            }
            PlanetFactory factory = planet.factory;
            if (factory.entityPool == null)
            {
                return marks;
            }
            Vector3 camPos = cam.transform.position;

            // The smaller of the cursor and the array length bounds the scan, so a cursor past the
            // array end cannot cause an out-of-range read.
            int capacity = Math.Min(factory.entityCursor, factory.entityPool.Length);
            List<KeyValuePair<float, int>> ordered = new List<KeyValuePair<float, int>>();
            // Slot 0 is skipped; indexing starts at 1.
            for (int i = 1; i < capacity; i++)
            {
                EntityData entity = factory.entityPool[i];
                // A slot whose stored id differs from its index, or whose proto id is not
                // positive, is treated as empty.
                if (entity.id != i || entity.protoId <= 0)
                {
                    continue;
                }
                Vector3 vp = cam.WorldToViewportPoint(entity.pos);
                // z ≤ 0 means the point is behind the camera; x or y outside 0–1 means off-screen.
                // Only the entity's position is tested, with no occlusion check, so an entity
                // hidden behind terrain still counts.
                if (vp.z <= 0 || vp.x < 0 || vp.x > 1 || vp.y < 0 || vp.y > 1)
                {
                    continue;
                }
                ordered.Add(new KeyValuePair<float, int>(Vector3.Distance(camPos, entity.pos), i));
            }
            // List.Sort is not stable, so entities at equal distance may come out in either order.
            ordered.Sort(delegate (KeyValuePair<float, int> a, KeyValuePair<float, int> b) { return a.Key.CompareTo(b.Key); });

            for (int k = 0; k < ordered.Count && k < MaxVisibleEntities; k++)
            {
                int id = ordered[k].Value;
                EntityData entity = factory.entityPool[id];
                // Projected again because only the distance and index were kept in the sorted
                // list.
                Vector3 vp = cam.WorldToViewportPoint(entity.pos);
                marks.Add(new VisibleMark
                {
                    Id = id,
                    ProtoId = entity.protoId,
                    Name = EntityToolUtil.ProtoName(entity.protoId),
                    Category = EntityToolUtil.Category(entity),
                    X = (int)Math.Round(vp.x * width),
                    Y = (int)Math.Round((1f - vp.y) * height),
                    Pos = entity.pos,
                    Distance = ordered[k].Key,
                });
            }
            return marks;
        }

        static JsonValue MarkRows(List<VisibleMark> marks, int width, int height, PlanetData planet)
        {
            JsonValue rows = JsonValue.NewArray();
            foreach (VisibleMark mark in marks)
            {
                JsonValue row = JsonValue.NewObject();
                row.Set("id", mark.Id);
                row.Set("protoId", mark.ProtoId);
                row.Set("protoName", mark.Name);
                row.Set("category", mark.Category);
                row.Set("x", mark.X);
                row.Set("y", mark.Y);
                // Location is formatted against the planet passed in, the local planet at capture
                // time.
                row.Set("location", GameToolFormat.Location(planet, mark.Pos));
                row.Set("distance", GameToolFormat.Round(mark.Distance, 1));
                rows.Add(row);
            }
            return rows;
        }

        static JsonValue LegendRows(List<VisibleMark> marks, int width, int height)
        {
            JsonValue rows = JsonValue.NewArray();
            // Capped at 20 to match the number of boxes DrawMarks draws.
            for (int i = 0; i < marks.Count && i < 20; i++)
            {
                VisibleMark mark = marks[i];
                JsonValue row = JsonValue.NewObject();
                row.Set("index", i + 1);
                row.Set("id", mark.Id);
                row.Set("protoName", mark.Name);
                row.Set("category", mark.Category);
                row.Set("x", mark.X);
                row.Set("y", mark.Y);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>方框 + 编号画在截图像素上，坐标以画面左上角为原点。</summary>
        static void DrawMarks(Texture2D texture, List<VisibleMark> marks, int width, int height)
        {
            // The pixel array is edited in memory and written back once, instead of setting pixels
            // one by one.
            Color32[] pixels = texture.GetPixels32();
            for (int i = 0; i < marks.Count && i < 20; i++)
            {
                VisibleMark mark = marks[i];
                Color32 color = ColorFor(mark.Category);
                const int half = 11;
                // half = 11 gives a 23×23 outline centred on the entity; boxes near an edge are
                // clipped by Put.
                DrawBox(pixels, width, height, mark.X - half, mark.Y - half, mark.X + half, mark.Y + half, color);
                // At scale 2 each digit is 6×10 pixels; the top is 23 pixels above the centre, so
                // the digits occupy Y-23 to Y-14 and leave two empty rows above the box's top edge
                // at Y-11.
                DrawNumber(pixels, width, height, mark.X - 6, mark.Y - half - 12, i + 1, 2, color);
            }
            texture.SetPixels32(pixels);
        }

        static Color32 ColorFor(string category)
        {
            // The three power categories share one colour; any unlisted or null category gets the
            // default light grey.
            switch (category)
            {
                case "assembler": return new Color32(120, 255, 140, 255);
                case "station": return new Color32(255, 120, 255, 255);
                case "storage": return new Color32(255, 190, 90, 255);
                case "power_generator":
                case "power_node":
                case "power_accumulator": return new Color32(120, 190, 255, 255);
                case "inserter": return new Color32(255, 240, 110, 255);
                case "belt": return new Color32(110, 230, 230, 255);
                default: return new Color32(230, 230, 230, 255);
            }
        }

        static void DrawBox(Color32[] pixels, int width, int height, int x0, int y0, int x1, int y1, Color32 color)
        {
            // Corners are inclusive and written twice, which is harmless; the outline is one pixel
            // thick.
            for (int x = x0; x <= x1; x++)
            {
                Put(pixels, width, height, x, y0, color);
                Put(pixels, width, height, x, y1, color);
            }
            for (int y = y0; y <= y1; y++)
            {
                Put(pixels, width, height, x0, y, color);
                Put(pixels, width, height, x1, y, color);
            }
        }

        static void DrawNumber(Color32[] pixels, int width, int height, int x, int y, int value, int scale, Color32 color)
        {
            // Invariant culture keeps the digits ASCII; any non-digit character, such as a minus
            // sign, is skipped without advancing x.
            string text = value.ToString(CultureInfo.InvariantCulture);
            for (int c = 0; c < text.Length; c++)
            {
                int digit = text[c] - '0';
                if (digit < 0 || digit > 9)
                {
                    continue;
                }
                string glyph = DigitFont[digit];
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        if (glyph[row * 3 + col] != '1')
                        {
                            continue;
                        }
                        for (int dy = 0; dy < scale; dy++)
                        {
                            for (int dx = 0; dx < scale; dx++)
                            {
                                Put(pixels, width, height, x + col * scale + dx, y + row * scale + dy, color);
                            }
                        }
                    }
                }
                // Advances three glyph columns plus one gap column: at scale 2 the second digit of
                // "12" starts 8 pixels right of the first.
                x += 4 * scale;
            }
        }

        static void Put(Color32[] pixels, int width, int height, int x, int y, Color32 color)
        {
            // Out-of-bounds coordinates are dropped, which is how boxes and numbers near the image
            // edge get clipped.
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            // 纹理像素行从底部开始，标注坐标以顶部为原点。
            pixels[(height - 1 - y) * width + x] = color;
        }
    }
}
