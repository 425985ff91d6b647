/*
 * Captures the current frame as a JPEG, optionally with numbered boxes drawn over on-screen
 * entities, and returns it with a JSON list of those entities for the model. Start clamps the
 * arguments, and the deferred Build does the work in a fixed order. It saves the camera, moves it
 * for a top-down view, captures, and collects marks. It restores the camera, then encodes and
 * annotates and assembles the result. The marks are projected with the same camera that took the
 * shot. DrawMarks and LegendRows both take the first 20 marks in the same distance order, so the
 * number drawn on the image equals the legend's "index".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    // game_capture_view：截取当前画面，连同画面里可见实体的位置和标注，一起交给大模型看。
    // “这个分拣器为什么空转”“厂区东北角这几台机器是什么关系”这类问题只看参数答不了，得看画面。
    internal sealed class CaptureViewTool : IGameToolHandler
    {
        private const int MaxWidth = 1600;
        private const int MaxHeight = 900;
        private const int JpegQuality = 80;
        private const int MaxImageBytes = 2 * 1024 * 1024;   // 上限，防止一张图撑爆 prompt / token
        private const int MaxVisibleEntities = 60;

        public string Name { get { return "game_capture_view"; } }
        public int TimeoutMs { get { return 15000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // A missing or non-positive size falls back to 1280×720, and a larger one is capped,
            // so a request of 4000×2000 becomes 1600×900.
            int width = args["width"].AsInt(1280);
            int height = args["height"].AsInt(720);
            if (width <= 0) width = 1280;
            if (height <= 0) height = 720;
            // 尺寸上限，避免截图过大。
            width = Math.Min(width, MaxWidth);
            height = Math.Min(height, MaxHeight);
            bool includeEntities = args["includeEntities"].AsBool(true);
            bool annotate = args["annotate"].AsBool(true);
            // Build is deferred into OneShotJob and only runs when the job runs. The closure keeps
            // the clamped values and the original args, which Build still reads for view, center
            // and camera options.
            return new OneShotJob(delegate { return Build(width, height, includeEntities, annotate, args); });
        }

        // view=player 时直接用玩家当前镜头截图。
        // view=topdown 时改由模型指定镜头：center 是世界坐标，相机放在它正上方 cameraHeight 处俯视；
        // yaw 转动相机上方向，fov 收窄能让小实体撑得更大、识别更准。截图后恢复玩家镜头。
        // entityId 给一个实体 id 时，center 取该实体的世界坐标（优先于显式 center）—— 模型记得 id 就够了。
        private static GameToolJobResult Build(int width, int height, bool includeEntities, bool annotate, JsonValue args)
        {
            JsonValue data = JsonValue.NewObject();
            data.Set("width", width);
            data.Set("height", height);

            GameData gameData = GameMain.data;
            if (gameData == null)
            {
                data.Set("available", false);
                data.Set("display", "游戏尚未就绪");
                return new GameToolJobResult { Data = data };
            }

            Camera camera = GameCamera.main;
            Vector3 savedPos = Vector3.zero;
            Quaternion savedRot = Quaternion.identity;
            float savedFov = 60f;
            // savedFov only matters when a camera exists. The restore in finally runs only for
            // "topdown", so the player view is never touched otherwise.
            string view = args["view"].AsString("player");
            JsonValue cameraSpec = JsonValue.NewObject();
            cameraSpec.Set("view", view);
            // Without a camera, topdown is silently ignored and cameraSpec carries only "view".
            if (camera != null)
            {
                savedPos = camera.transform.position;
                savedRot = camera.transform.rotation;
                savedFov = camera.fieldOfView;
                if (view == "topdown")
                {
                    string centerSource;
                    Vector3 center = ResolveCaptureCenter(gameData, args, out centerSource);
                    // cameraHeight is clamped to 10..150 and fov to 20..90, so a cameraHeight of
                    // 200 becomes 150 and a fov of 5 becomes 20.
                    double height2 = Math.Max(10.0, Math.Min(150.0, args["cameraHeight"].AsDouble(60.0)));
                    double yaw = args["yaw"].AsDouble(0.0);
                    double fov = Math.Max(20.0, Math.Min(90.0, args["fov"].AsDouble(60.0)));

                    // The direction from the world origin to center is taken as local "up", so the
                    // camera sits above center along that direction. A center at or near the
                    // origin falls back to world up.
                    Vector3 up = center.sqrMagnitude > 0.0001f ? center.normalized : Vector3.up;
                    Vector3 east = Vector3.Cross(up, Vector3.right);   // 贴地切向，作为相机上方向的基准
                    // When up is nearly parallel to Vector3.right, the cross product collapses
                    // toward zero and cannot define a direction, so forward is used instead.
                    if (east.sqrMagnitude < 0.01f) east = Vector3.Cross(up, Vector3.forward);
                    east.Normalize();

                    camera.transform.position = center + up * (float)height2;
                    // The camera looks straight down along -up. Its screen-up vector is the
                    // tangent "east" rotated by yaw degrees around up, so yaw spins the image
                    // without tilting it.
                    camera.transform.rotation = Quaternion.LookRotation(-up, Quaternion.AngleAxis((float)yaw, up) * east);
                    camera.fieldOfView = (float)fov;

                    cameraSpec.Set("center", EntityToolUtil.Vec3(center));
                    cameraSpec.Set("centerSource", centerSource);
                    cameraSpec.Set("height", GameToolFormat.Round(height2, 1));
                    cameraSpec.Set("yaw", GameToolFormat.Round(yaw, 0));
                    cameraSpec.Set("fov", GameToolFormat.Round(fov, 0));
                }
            }

            List<VisibleMark> marks = null;
            try
            {
                // The PNG is read afterwards from gameData.screenShot, not from this call's return
                // value.
                GameCamera.CaptureScreenshot(width, height);
                // 在恢复镜头之前按请求的截图尺寸换算可见实体的屏幕坐标，保证与截图所用镜头一致。
                marks = CollectMarks(gameData, width, height);
            }
            catch (Exception ex)
            {
                data.Set("available", false);
                data.Set("reason", "capture_failed");
                data.Set("display", "截图失败：" + ex.Message);
                return new GameToolJobResult { Data = data };
            }
            finally
            {
                if (camera != null && view == "topdown")
                {
                    camera.transform.position = savedPos;
                    camera.transform.rotation = savedRot;
                    camera.fieldOfView = savedFov;
                }
            }

            byte[] png = gameData.screenShot;
            if (png == null || png.Length == 0)
            {
                data.Set("available", false);
                data.Set("reason", "empty_frame");
                data.Set("display", "没有取到画面（可能正在加载）");
                return new GameToolJobResult { Data = data };
            }

            byte[] jpeg;
            int actualWidth;
            int actualHeight;
            // Marks are passed for drawing only when annotate is set. actualWidth/actualHeight
            // come from the decoded PNG and can differ from the requested size.
            if (!TryEncodeJpeg(png, width, height, annotate ? marks : null, out jpeg, out actualWidth, out actualHeight))
            {
                data.Set("available", false);
                data.Set("reason", "encode_failed");
                data.Set("display", "画面编码失败");
                return new GameToolJobResult { Data = data };
            }

            // The oversize check happens after encoding, with no retry at lower quality. The
            // caller is told to lower the resolution instead.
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
            image.Set("width", actualWidth);
            image.Set("height", actualHeight);

            data.Set("available", true);
            data.Set("bytes", jpeg.Length);
            // CameraInfo runs after the finally block, so it reads the camera as restored. The
            // cameraSpec keys are then copied over it, replacing same-named keys such as "fov" and
            // adding the top-down settings.
            JsonValue cam = CameraInfo();
            if (cameraSpec.Count > 0)
            {
                string[] keys = { "view", "center", "centerSource", "height", "yaw", "fov" };
                for (int i = 0; i < keys.Length; i++)
                {
                    JsonValue value = cameraSpec[keys[i]];
                    // Keys that were never set, as in player view where only "view" exists, come
                    // back null or IsNull and are skipped.
                    if (value != null && !value.IsNull) cam.Set(keys[i], value);
                }
            }
            data.Set("camera", cam);

            if (includeEntities) data.Set("visibleEntities", MarkRows(marks, actualWidth, actualHeight));
            if (annotate)
            {
                data.Set("annotated", true);
                data.Set("legend", LegendRows(marks, actualWidth, actualHeight));
            }
            data.Set("display", "已截图 " + actualWidth + "×" + actualHeight + "（" + (jpeg.Length / 1024) + " KiB）");
            return new GameToolJobResult { Data = data, Image = image };
        }

        /// <summary>
        /// The center is chosen in priority order: a valid entityId on the local planet's factory,
        /// then an explicit center object, then the player's position, and finally the origin when
        /// there is no player. "source" records which one applied.
        /// </summary>
        private static Vector3 ResolveCaptureCenter(GameData gameData, JsonValue args, out string source)
        {
            // An entityId of 0 or missing falls through, as does one that fails HasEntity, so a
            // stale id quietly uses the next source.
            int entityId = args["entityId"].AsInt(0);
            PlanetData planetData = gameData.localPlanet;
            if (entityId > 0 && planetData != null && planetData.factory != null
                && EntityToolUtil.HasEntity(planetData.factory, entityId))
            {
                source = "entity";
                return planetData.factory.entityPool[entityId].pos;
            }
            JsonValue center = args["center"];
            if (center != null && center.IsObject)
            {
                source = "explicit";
                // Axes missing from center default to 0, so {"x":5} yields (5,0,0).
                return new Vector3(
                    (float)center["x"].AsDouble(0.0),
                    (float)center["y"].AsDouble(0.0),
                    (float)center["z"].AsDouble(0.0));
            }
            source = "player";
            return gameData.mainPlayer != null ? gameData.mainPlayer.position : Vector3.zero;
        }

        private static bool TryEncodeJpeg(byte[] png, int expectedWidth, int expectedHeight, List<VisibleMark> marks,
            out byte[] jpeg, out int width, out int height)
        {
            // If LoadImage fails, width and height stay at the requested values, which the caller
            // ignores on failure anyway.
            jpeg = null;
            width = expectedWidth;
            height = expectedHeight;
            Texture2D texture = null;
            try
            {
                // The 2×2 size is only a placeholder, because LoadImage replaces it with the PNG's
                // real dimensions.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(png)) return false;
                width = texture.width;
                height = texture.height;
                // Annotation writes into the decoded pixels before JPEG encoding, so the boxes are
                // baked into the returned image.
                if (marks != null && marks.Count > 0) DrawMarks(texture, marks, width, height);
                texture.Apply(false, false);   // 保持可读，以便随后编码
                jpeg = texture.EncodeToJPG(JpegQuality);
                return jpeg != null && jpeg.Length > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The texture is destroyed on every path, including early false returns and
                // exceptions, so a failed capture does not leak it.
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
        }

        private static JsonValue CameraInfo()
        {
            JsonValue data = JsonValue.NewObject();
            // Any exception leaves a partial or empty object rather than failing the whole
            // capture.
            try
            {
                Camera camera = GameCamera.main;
                if (camera == null) return data;
                Vector3 position = camera.transform.position;
                data.Set("position", EntityToolUtil.Vec3(position));
                data.Set("forward", EntityToolUtil.Vec3(camera.transform.forward));
                data.Set("fov", GameToolFormat.Round(camera.fieldOfView, 1));
            }
            catch { }
            return data;
        }

        /// <summary>
        /// X and Y are computed against the requested capture size, not the decoded image size.
        /// </summary>
        private sealed class VisibleMark
        {
            public int Id;
            public int ProtoId;
            public string Name;
            public string Category;
            public int X;           // 图像坐标，左上为原点
            public int Y;
            public float Distance;
        }

        // 只取屏幕内、且在相机前方的实体；按距离近的优先，封顶 60 个。
        private static List<VisibleMark> CollectMarks(GameData gameData, int width, int height)
        {
            List<VisibleMark> marks = new List<VisibleMark>();
            Camera camera = GameCamera.main;
            PlanetData planetData = gameData.localPlanet;
            if (camera == null || planetData == null || planetData.factory == null) return marks;
            PlanetFactory factory = planetData.factory;
            if (factory.entityPool == null) return marks;

            Vector3 eye = camera.transform.position;
            List<KeyValuePair<float, int>> candidates = new List<KeyValuePair<float, int>>();
            // Only slots below entityCursor are scanned, bounded by the array length. Slot 0 is
            // skipped.
            int upper = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (int i = 1; i < upper; i++)
            {
                EntityData entity = factory.entityPool[i];
                // A slot counts as live only when its stored id equals its index and it has a
                // positive protoId.
                if (entity.id != i || entity.protoId <= 0) continue;
                Vector3 viewport = camera.WorldToViewportPoint(entity.pos);
                if (viewport.z <= 0f) continue;                       // 在相机背后
                // Viewport x and y in 0..1 mean the point is on screen. Only the entity's position
                // is tested, so a large entity whose center is off-screen is excluded.
                if (viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) continue;
                candidates.Add(new KeyValuePair<float, int>(Vector3.Distance(eye, entity.pos), i));
            }
            // The sort is ascending by distance from the camera eye. List.Sort is not stable, so
            // entities at equal distance may come out in any order.
            candidates.Sort(delegate(KeyValuePair<float, int> a, KeyValuePair<float, int> b) { return a.Key.CompareTo(b.Key); });

            for (int i = 0; i < candidates.Count && i < MaxVisibleEntities; i++)
            {
                int id = candidates[i].Value;
                EntityData entity = factory.entityPool[id];
                Vector3 viewport = camera.WorldToViewportPoint(entity.pos);
                int x = (int)Math.Round(viewport.x * width);
                // For example, viewport.y 0.25 at height 720 gives y = 0.75 × 720 = 540, near the
                // bottom of the image.
                int y = (int)Math.Round((1f - viewport.y) * height);   // viewport 原点在左下，图像在左上
                marks.Add(new VisibleMark
                {
                    Id = id,
                    ProtoId = entity.protoId,
                    Name = EntityToolUtil.ProtoName(entity.protoId),
                    Category = EntityToolUtil.Category(entity),
                    X = x,
                    Y = y,
                    Distance = candidates[i].Key
                });
            }
            return marks;
        }

        /// <summary>
        /// One row is emitted per mark, up to 60, in nearest-first order.
        /// </summary>
        private static JsonValue MarkRows(List<VisibleMark> marks, int width, int height)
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
                row.Set("distance", GameToolFormat.Round(mark.Distance, 1));
                rows.Add(row);
            }
            return rows;
        }

        // 标注图例：给模型一份“编号 → 实体名/位置”，避免只看 id 还得二次查询。
        private static JsonValue LegendRows(List<VisibleMark> marks, int width, int height)
        {
            JsonValue rows = JsonValue.NewArray();
            // The legend is capped at 20 to match DrawMarks, so every drawn number has exactly one
            // legend row.
            int limit = marks.Count < 20 ? marks.Count : 20;
            for (int i = 0; i < limit; i++)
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

        // ---------- 标注（Texture2D 直接改像素buffer，不引入图形库）----------

        private static void DrawMarks(Texture2D texture, List<VisibleMark> marks, int width, int height)
        {
            Color32[] pixels = texture.GetPixels32();
            int limit = marks.Count < 20 ? marks.Count : 20;   // 超过 20 个方框和序号会糊成一片
            for (int i = 0; i < limit; i++)
            {
                VisibleMark mark = marks[i];
                Color32 color = ColorFor(mark.Category);
                // The box is 23×23 pixels centered on the mark, because X−11 to X+11 is inclusive.
                DrawBox(pixels, width, height, mark.X - 11, mark.Y - 11, mark.X + 11, mark.Y + 11, color);
                // 数字写在框上方，避免盖住实体本身。
                DrawNumber(pixels, width, height, mark.X - 6, mark.Y - 11 - 12, i + 1, 2, color);
            }
            texture.SetPixels32(pixels);
        }

        /// <summary>
        /// Categories not listed here, including unknown ones, are drawn light gray. All three
        /// power categories share one color.
        /// </summary>
        private static Color32 ColorFor(string category)
        {
            switch (category)
            {
                case "assembler":        return new Color32(120, 255, 140, 255);
                case "station":          return new Color32(255, 120, 255, 255);
                case "storage":          return new Color32(255, 190, 90, 255);
                case "power_generator":
                case "power_node":
                case "power_accumulator": return new Color32(120, 190, 255, 255);
                case "inserter":         return new Color32(255, 240, 110, 255);
                case "belt":             return new Color32(110, 230, 230, 255);
                default:                 return new Color32(230, 230, 230, 255);
            }
        }

        /// <summary>
        /// Each edge is clipped pixel by pixel in Put, so boxes near the image border are drawn
        /// partially rather than skipped.
        /// </summary>
        private static void DrawBox(Color32[] pixels, int width, int height, int x0, int y0, int x1, int y1, Color32 color)
        {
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

        // 3x5 点阵字形，按倍率整体放大。
        private static readonly string[] DigitFont =
        {
            "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
            "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"
        };

        private static void DrawNumber(Color32[] pixels, int width, int height, int x, int y, int value, int scale, Color32 color)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            for (int c = 0; c < text.Length; c++)
            {
                int digit = text[c] - '0';
                // Non-digit characters, such as a minus sign, are skipped without advancing x.
                if (digit < 0 || digit > 9) continue;
                string glyph = DigitFont[digit];
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        if (glyph[row * 3 + col] != '1') continue;
                        for (int dy = 0; dy < scale; dy++)
                        {
                            for (int dx = 0; dx < scale; dx++)
                            {
                                Put(pixels, width, height, x + col * scale + dx, y + row * scale + dy, color);
                            }
                        }
                    }
                }
                // For example, the number 12 at scale 2 places "1" at x and "2" at x+8, spanning
                // 14 pixels in total.
                x += 4 * scale;   // 3 列字形 + 1 列间距
            }
        }

        private static void Put(Color32[] pixels, int width, int height, int x, int y, Color32 color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            // For example, at width 1280 and height 720, image row y=0 maps to buffer row 719, at
            // index 719×1280 + x.
            pixels[(height - 1 - y) * width + x] = color;   // 像素数组自下而上排列，图像坐标自上而下
        }
    }
}
