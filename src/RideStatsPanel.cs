using UnityEngine;
using TMPro;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// A panel on the builder's wrist that reports what the train feels like while
    /// it runs: speed, heights, and the G-forces in and either side of the seat,
    /// alongside the ranges they are comfortable within.
    ///
    /// The forces are measured where the rider actually sits, in their own frame,
    /// and smoothed over a moment, because a single frame's acceleration is mostly
    /// wheel jitter and is not what anyone would call a force.
    ///
    /// A reading is kept after the ride finishes, until something replaces it: the
    /// measurement restarts when the train starts running or leaves the station,
    /// and ends when it stops or gets back to the station. A stop part-way round is
    /// only kept if no full circuit has been completed since the train started.
    ///
    /// Stays hidden while the settings panel on the same wrist is showing.
    /// </summary>
    [DefaultExecutionOrder(220)]
    public class RideStatsPanel : ControllerPanel
    {
        public TrackTrain train;

        // The lap being measured, and the last one kept.
        Lap m_Lap;
        Lap m_Result;
        bool m_HasResult;
        bool m_Measuring;
        bool m_WasRunning;
        bool m_WasInStation;
        bool m_FullLapThisRun;

        [Tooltip("Shares this wrist; this panel stays hidden whenever that one is showing, so they never overlap.")]
        public ControllerPanel settingsPanel;

        public float width = 0.24f;
        public float margin = 0.01f;
        public float titleHeight = 0.011f;
        public float textHeight = 0.0075f;
        public float rowHeight = 0.0125f;

        [Tooltip("Vertical G below which the rider counts as in the air.")]
        public float airtimeG;

        [Header("Comfort limits (G)")]
        [Tooltip("Most positive vertical G a rider takes comfortably for a moment. Big steel coasters peak around 4 to 5.")]
        public float maxVertical = 5f;
        [Tooltip("Most negative vertical G (being lifted out of the seat) that's comfortable.")]
        public float minVertical = -1.5f;
        [Tooltip("Most sideways G that's comfortable, either way.")]
        public float maxLateral = 1.5f;
        [Tooltip("Most forward G (pushed back into the seat, as on a launch) that's comfortable.")]
        public float maxForward = 2f;
        [Tooltip("Most backward G (thrown forward, as on hard brakes) that's comfortable.")]
        public float minForward = -1.5f;

        [Header("Measuring")]
        [Tooltip("G-forces are smoothed over about this long, in seconds, like a ride accelerometer's filter.")]
        public float smoothing = 0.15f;

        TextMeshPro m_Title;
        Transform m_Background;
        TextMeshPro[,] m_Cells;
        TextMeshPro m_Footer;

        const int k_StatCount = 5;
        static readonly Color k_Over = new Color(1f, 0.45f, 0.35f);
        static readonly Color k_Dim = new Color(1f, 1f, 1f, 0.6f);
        static readonly string[] k_Labels = { "Speed", "Height", "Vertical G", "Lateral G", "Forward G" };

        enum Stat { Speed, Height, Vertical, Lateral, Forward }

        protected override void Awake()
        {
            base.Awake();

            // The quad is laid out at unit size here; Layout gives it the real width and height by
            // scaling.
            m_Background = CreateQuad(Content, "Background", Vector2.zero, Vector2.one, 0f, panelMaterial);

            m_Title = CreateText(Content, "Title", Vector2.zero, new Vector2(width - margin * 2f, titleHeight * 1.5f),
                titleHeight, TextAlignmentOptions.Left);

            // A header row, then one row per statistic, with one column per
            // quantity and the statistic's name down the side.
            m_Cells = new TextMeshPro[k_StatCount + 1, k_StatCount];
            for (int row = 0; row <= k_StatCount; row++)
            {
                for (int column = 0; column < k_StatCount; column++)
                {
                    TextMeshPro cell = CreateText(Content, "Cell " + row + "," + column, Vector2.zero,
                        new Vector2(ColumnWidth(column), rowHeight), textHeight,
                        column == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                    // The header row and the comfort column are dimmed, as they are labels and
                    // limits rather than readings.
                    if (row == 0 || column == k_StatCount - 1)
                        cell.color = k_Dim;
                    m_Cells[row, column] = cell;
                }
            }

            m_Footer = CreateText(Content, "Footer", Vector2.zero, new Vector2(width - margin * 2f, rowHeight), textHeight,
                TextAlignmentOptions.Left);

            Layout();
            // Hidden until the base decides ShowContent is true.
            Content.gameObject.SetActive(false);
        }

        // The statistic's name gets the wide column, since it would otherwise be cut off.
        float ColumnWidth(int column)
        {
            float content = width - margin * 2f;
            switch (column)
            {
                case 0: return content * 0.27f;
                // The comfort column is wider because it holds a range such as "-1.5 to 5.0".
                case k_StatCount - 1: return content * 0.25f;
                default: return content * 0.16f;
            }
        }

        void Layout()
        {
            // Title takes one and a half title heights; rows are the header, five statistics and
            // the footer, hence k_StatCount + 2.
            float height = margin * 2f + titleHeight * 1.5f + (k_StatCount + 2) * rowHeight;

            m_Background.localScale = new Vector3(width, height, 1f);
            float top = height * 0.5f - margin;

            // The title is centred three quarters of a title height below the top, that is half of
            // its box.
            float y = top - titleHeight * 0.75f;
            // The small negative z sets the text just in front of the background quad.
            m_Title.rectTransform.localPosition = new Vector3(0f, y, -0.002f);

            y -= titleHeight * 0.75f + rowHeight * 0.5f;
            for (int row = 0; row <= k_StatCount; row++)
            {
                float x = -width * 0.5f + margin;
                for (int column = 0; column < k_StatCount; column++)
                {
                    float columnWidth = ColumnWidth(column);
                    m_Cells[row, column].rectTransform.localPosition = new Vector3(x + columnWidth * 0.5f, y, -0.002f);
                    x += columnWidth;
                }
                y -= rowHeight;
            }

            m_Footer.rectTransform.localPosition = new Vector3(0f, y, -0.002f);
        }

        bool Selecting => selector != null && (selector.Selected != null || selector.StationSelected);

        protected override bool ShowContent
        {
            get
            {
                if (train == null) return false;
                // Shown while running, or afterwards when a result exists and nothing is selected
                // for editing.
                if (!train.IsRunning && !(m_HasResult && !Selecting)) return false;
                if (settingsPanel != null && settingsPanel.IsShowing) return false;
                return EditModes.Current == EditMode.Coaster;
            }
        }

        protected override void LateUpdate()
        {
            // Measured unconditionally rather than only while the panel is up:
            // the panel appearing late should not lose the start of the ride.
            Measure();

            // Filled in after the base has decided whether the panel is up, so it
            // shows this frame's measurement.
            base.LateUpdate();
            if (Content.gameObject.activeSelf) Show();
        }

        void Measure()
        {
            if (train == null) return;

            bool running = train.IsRunning;
            // Only counts as back in the station while running, so a stopped train never ends a
            // lap by that route.
            bool backInStation = running && train.BackInStation;

            // Start the measurement when the train starts running, and restart it
            // when it leaves the station, so time spent waiting in the station is
            // not counted as part of the ride.
            if (running && (!m_WasRunning || (m_WasInStation && !backInStation)))
            {
                m_Lap = Lap.Create();
                m_Measuring = true;
                m_HasVelocity = false;
                m_Acceleration = Vector3.zero;
            }

            // A fresh run forgets any trip that had already made a full circuit, so
            // an interrupted one cannot be kept by the next time the train starts.
            if (running && !m_WasRunning) m_FullLapThisRun = false;

            if (m_Measuring && (!running || backInStation))
            {
                // A stop part-way round only replaces the reading if no full
                // circuit has been completed since the train started.
                if (m_Lap.time > 0f && (backInStation || !m_FullLapThisRun))
                {
                    m_Result = m_Lap;
                    m_HasResult = true;
                    // Set only by a full circuit, after which later partial stops in this run are
                    // discarded.
                    m_FullLapThisRun |= backInStation;
                }
                m_Measuring = false;
            }

            m_WasRunning = running;
            m_WasInStation = backInStation;

            float dt = Time.deltaTime;
            // A zero deltaTime would divide by zero in the finite difference below.
            if (!m_Measuring || dt <= 0f || train.cars.Count == 0 || train.cars[0] == null)
                return;

            // The first car is at the front of the train, moving with it, so the
            // seat point taken from it is the rider's and the velocity is too.
            Transform car = train.cars[0];
            Vector3 seat = car.TransformPoint(train.Seats[0]);
            // Speed is signed along the car's forward axis, so running backwards gives a reversed
            // velocity.
            Vector3 velocity = car.forward * train.Velocity;

            // Finite differences amplify the wheel-to-wheel jitter hugely, so the
            // acceleration is low-pass filtered before it is used.
            if (m_HasVelocity)
            {
                Vector3 raw = (velocity - m_LastVelocity) / dt;
                // Exponential blend: with dt 0.0167 and smoothing 0.15, blend is about 0.105 per
                // frame, independent of frame rate; the floor on smoothing avoids dividing by
                // zero.
                float blend = 1f - Mathf.Exp(-dt / Mathf.Max(smoothing, 0.001f));
                m_Acceleration = Vector3.Lerp(m_Acceleration, raw, blend);
            }
            m_LastVelocity = velocity;
            m_HasVelocity = true;

            // The specific force a rider feels: gravity's downward pull removed,
            // turned into the seat's own frame, and measured in g.
            float g = Mathf.Max(train.gravity, 0.0001f);
            // At rest the acceleration is zero and felt.y is 1, the usual one g of sitting still;
            // in free fall it approaches 0.
            Vector3 felt = car.InverseTransformDirection(m_Acceleration + Vector3.up * g) / g;

            // Height above the station, which is where the ride began, so it reads
            // from zero up the way people expect a height to.
            float zero = builder != null && builder.station != null ? builder.station.position.y : 0f;

            // Both speed and height are multiplied by 16 before display; 3.6 turns metres per
            // second into km/h.
            m_Now[(int)Stat.Speed] = Mathf.Abs(train.Velocity) * SegmentTypes.ModelScale * 3.6f;
            // Heights below the station read as zero rather than negative.
            m_Now[(int)Stat.Height] = Mathf.Max(0f, (seat.y - zero) * SegmentTypes.ModelScale);
            m_Now[(int)Stat.Vertical] = felt.y;
            m_Now[(int)Stat.Lateral] = felt.x;
            m_Now[(int)Stat.Forward] = felt.z;

            m_Lap.Add(m_Now, dt);
            // Airtime accumulates frames whose vertical G is below the threshold, not continuous
            // spells.
            if (m_Now[(int)Stat.Vertical] < airtimeG) m_Lap.airtime += dt;
        }

        // Filtered velocity, for the finite difference that becomes acceleration.
        bool m_HasVelocity;
        Vector3 m_LastVelocity;
        Vector3 m_Acceleration;

        readonly float[] m_Now = new float[k_StatCount];

        struct Lap
        {
            public float time;
            public float airtime;
            public float[] sum;
            public float[] min;
            public float[] max;

            public static Lap Create()
            {
                // Min and max start at the infinities so the first sample replaces both.
                Lap lap = new Lap { sum = new float[k_StatCount], min = new float[k_StatCount], max = new float[k_StatCount] };
                for (int i = 0; i < k_StatCount; i++)
                {
                    lap.min[i] = float.PositiveInfinity;
                    lap.max[i] = float.NegativeInfinity;
                }
                return lap;
            }

            public void Add(float[] values, float dt)
            {
                time += dt;
                for (int i = 0; i < k_StatCount; i++)
                {
                    // Lateral is averaged as a size, since which way is its right and
                    // which its left is not the thing that matters.
                    sum[i] += (i == (int)Stat.Lateral ? Mathf.Abs(values[i]) : values[i]) * dt;
                    min[i] = Mathf.Min(min[i], values[i]);
                    max[i] = Mathf.Max(max[i], values[i]);
                }
            }

            public float Average(int i)
            {
                // An empty lap averages to zero instead of dividing by zero.
                return time > 0f ? sum[i] / time : 0f;
            }
        }

        void Show()
        {
            bool live = m_Measuring;
            // Lap is a struct, but its arrays are shared, so this copy still reads the live data.
            Lap lap = live ? m_Lap : m_Result;

            m_Title.text = live ? "Ride stats <size=70%>(live)</size>" : "Last ride";

            m_Cells[0, 0].text = "";
            m_Cells[0, 1].text = live ? "Now" : "Avg";
            m_Cells[0, 2].text = "Min";
            m_Cells[0, 3].text = "Max";
            m_Cells[0, 4].text = "Comfy";

            for (int i = 0; i < k_StatCount; i++)
            {
                int row = i + 1;
                Stat stat = (Stat)i;
                bool measured = lap.time > 0f;
                // The second column shows the current value while live and the lap average
                // afterwards.
                float now = live ? m_Now[i] : lap.Average(i);

                // Whole numbers for speed and height; G-forces are small numbers
                // and get a decimal place.
                string format = stat == Stat.Speed || stat == Stat.Height ? "0" : "0.0";
                string unit = stat == Stat.Speed ? " <size=70%>km/h</size>" : stat == Stat.Height ? " <size=70%>m</size>" : "";

                m_Cells[row, 0].text = k_Labels[i];
                m_Cells[row, 1].text = (live || measured) ? now.ToString(format) + unit : "-";

                // Only vertical and forward G have a minimum worth showing.
                bool signed = stat == Stat.Vertical || stat == Stat.Forward;
                float min = measured ? lap.min[i] : 0f;
                // Lateral max is the largest size either way, so a hard left turn of -1.2 reads as
                // 1.2 against ±limit.
                float max = measured ? stat == Stat.Lateral ? Mathf.Max(lap.max[i], -lap.min[i]) : lap.max[i] : 0f;
                Comfort(stat, out float low, out float high);

                m_Cells[row, 2].text = measured && signed ? min.ToString(format) : "";
                m_Cells[row, 2].color = measured && signed && min < low ? k_Over : Color.white;
                m_Cells[row, 3].text = measured ? max.ToString(format) + unit : "-";
                m_Cells[row, 3].color = measured && max > high ? k_Over : Color.white;
                m_Cells[row, 4].text = stat == Stat.Speed || stat == Stat.Height ? ""
                    : stat == Stat.Lateral ? "±" + high.ToString("0.0")
                    : low.ToString("0.0") + " to " + high.ToString("0.0");
            }

            m_Footer.text = "Airtime " + lap.airtime.ToString("0.0") + " s    Ride time " + lap.time.ToString("0") + " s";
        }

        void Comfort(Stat stat, out float low, out float high)
        {
            switch (stat)
            {
                case Stat.Vertical: low = minVertical; high = maxVertical; break;
                case Stat.Lateral: low = -maxLateral; high = maxLateral; break;
                case Stat.Forward: low = minForward; high = maxForward; break;
                // Speed and height have no limits, so they are never coloured as over.
                default: low = float.NegativeInfinity; high = float.PositiveInfinity; break;
            }
        }
    }
}
