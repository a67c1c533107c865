using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>The time ruler and, at its foot, the line the video is built from. Each
/// line is shown as the clips it carries and the gaps between them; together they
/// are the finished video, end to end.</summary>
public sealed partial class Timeline:Control
{
    void DrawFloating(DrawingContext context,double x,string text,bool beside=false)
    {
        FormattedText read=new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this)),11,Brushes.White);
        const double Pad=5;
        double width=read.Width+Pad*2;
        // The tag sits centred on x, or 12 px to its right when beside; it is then held inside the
        // control. The outer Math.Max keeps left at 0 when the tag is wider than the control, so
        // its start stays visible.
        double left=Math.Min(Math.Max(beside?x+12:x-width/2,0),Math.Max(Bounds.Width-width,0));
        // The 18 px tag is centred vertically in the picture band.
        Rect box=new Rect(left,Track.Y+(PictureBand-18)/2,width,18);
        context.DrawRectangle(TagGround,TagEdge,
            new RoundedRect(box,3),default(BoxShadows));
        context.DrawText(read,new Point(left+Pad,box.Y+(18-read.Height)/2));
    }

    /// <summary>How a speed reads, locale apart — the ruler and the sign measure one
    /// another, so they must read it alike.</summary>
    public static string SpeedText(double speed)=>
        speed.ToString("0.##",Settings.Language.Numbers)+"x";

    /// <summary>The ruler's marks, chosen so that none of them runs into its
    /// neighbour.</summary>
    (double step,int beneath)RulerSteps(double apart)
    {
        // Seconds per pixel. The floor of 1 px avoids a division by zero while the track has no
        // width yet.
        double perPixel=(ViewTo-ViewFrom)/Math.Max(Track.Width,1);
        foreach((double step,int beneath)candidate in RoundSteps)
            if(candidate.step/perPixel>=apart)return candidate;
        // No entry is wide enough, so the last one is used and the marks may crowd.
        return RoundSteps[^1];
    }

    /// <summary>A mark on the ruler: only the whole seconds, to the coarseness the
    /// marks ask.</summary>
    public static string RulerClock(double seconds,double step)
    {
        seconds=Math.Max(seconds,0);
        // Marks closer than a second apart need the tenths, or neighbours would read alike.
        if(step<1)return Clock(seconds);
        // This rounds to the nearest second: 59.6 reads "1:00", and 3600 or more gains an hour
        // field.
        long whole=(long)Math.Round(seconds);
        return whole<3600
            ?string.Format(CultureInfo.InvariantCulture,"{0}:{1:00}",whole/60,whole%60)
            :string.Format(CultureInfo.InvariantCulture,"{0}:{1:00}:{2:00}",whole/3600,whole/60%60,whole%60);
    }

    /// <summary>A position in time, as m:ss.f on the screen.</summary>
    public static string Clock(double seconds)
    {
        // Rounding once, at the tenth: flooring separately gives 60 the moment the
        // minute comes — "3:60.0" for 239.97.
        long tenths=(long)Math.Round(Math.Max(seconds,0)*10,MidpointRounding.AwayFromZero);
        // For 239.97: 2400 tenths gives minutes 4 and s 0.0, which reads "4:00.0".
        long minutes=tenths/600;double s=tenths%600/10.0;
        return minutes.ToString(CultureInfo.InvariantCulture)+":"+s.ToString("00.0",CultureInfo.InvariantCulture);
    }
    /// <summary>Which of a lane's levels was hit there — the one whose line passes through
    /// the point — or none.</summary>
    int LevelHere(int index,Point point)
    {
        (double from,double to)[]drawn=Drawn();
        // Walked from the last piece down, so a later piece drawn over an earlier one is asked
        // first. The first piece spanning x settles the answer; a miss there returns -1 without
        // trying the pieces beneath.
        for(int piece=drawn.Length-1;piece>=0;piece--)
        {
            if(point.X<X(drawn[piece].from)||point.X>X(drawn[piece].to))continue;
            Rect? band=BandOf(index,piece);
            if(band is not{} edge||!edge.Contains(point)||
                Math.Abs(point.Y-LevelLineY(edge,Filled(index,piece)))>5)return -1;
            return piece;
        }
        return -1;
    }

    /// <summary>What is under a point: the heads, the folds and the zoom bar first, then
    /// the ranges and the rows beneath them, and the line under the point last.</summary>
    Hit Hitting(Point point,KeyModifiers keys)
    {
        double x=point.X;
        if(_headerWidth>0&&x<_headerWidth)
        {
            // The add button hits where it is drawn, and nowhere else.
            if(AddKey is{} add&&add.Inflate(2).Contains(point))
                return new(Dragging.AddTrack,-1,-1,null);
            (HeadKey key,Line? headRow,int lane)=HeadKeyAt(point);
            // Hit.Piece carries the head key as an int. A zero key means the body of the head was
            // pressed, not a key on it.
            return new(Dragging.Head,lane,(int)key,headRow??LineAtY(point.Y));
        }
        if(TagAt(point) is{} fold)return new(Dragging.Fold,-1,-1,fold);
        Rect zoom=ZoomTrack;
        // The bar is hit only below the rows, up to 4 px past its bottom, and 7 px beyond either
        // end of the rows.
        if(BarShown&&point.Y>22+RowsShown+1&&point.Y<=zoom.Bottom+4&&
            x>=RowsLeft-7&&x<=RowsLeft+RowsWidth+7)
        {
            // Near either end of the thumb the press takes that end; anywhere else
            // on the bar it takes the view.
            Rect thumb=Thumb;
            double onLeft=Math.Abs(x-thumb.X),onRight=Math.Abs(x-thumb.Right);
            // Within 6 px of an end grabs that end. On a tie the left end wins.
            if(Math.Min(onLeft,onRight)<=6)
                return new(onLeft<=onRight?Dragging.ViewStart:Dragging.ViewEnd,-1,-1,null);
            return new(Dragging.View,-1,-1,null);
        }
        {
            if(RangeHit(point,keys) is{}button)return button;
        }
        if(_trimming&&InputsUnder(point) is{}pick)
        {
            (Dragging die,int over)=pick;
            // "there" means the playhead is in view and within 12 px of the pointer. Every range
            // row below uses this same reach.
            bool there=InView(_position)&&Math.Abs(x-X(_position))<=12;
            // The blade wins over any grip or pick once a range is under the pointer.
            if(_blade)return new(Dragging.Blade,-1,-1,null);
            // The cursor on a range's own grip stretches it from there, unless the
            // playhead stands closer.
            if(die is Dragging.InputsStart or Dragging.InputsEnd)
            {
                (double cut,double kept)=_inputsParts.Of(over,ContentEnd);
                double grip=X(die==Dragging.InputsEnd?kept:cut);
                // The grip wins when it is nearer than the playhead, with a 2 px allowance in the
                // grip's favour.
                if(!there||Math.Abs(x-grip)<Math.Abs(x-X(_position))+2)
                    return new(die,-1,-1,null);
            }
            // Near the playhead with no grip taken, the hit falls through so the playhead can be
            // scrubbed.
            if(!there)return new(Dragging.InputsPick,-1,-1,null);
        }
        if(_trimming&&WebcamUnder(point) is{}webcam)
        {
            (Dragging die,int over)=webcam;
            bool there=InView(_position)&&Math.Abs(x-X(_position))<=12;
            if(_blade)return new(Dragging.Blade,-1,-1,null);
            if(die is Dragging.WebcamStart or Dragging.WebcamEnd)
            {
                (double cut,double kept)=_webcamParts.Of(over,ContentEnd);
                double grip=X(die==Dragging.WebcamEnd?kept:cut);
                if(!there||Math.Abs(x-grip)<Math.Abs(x-X(_position))+2)
                    return new(die,-1,-1,null);
            }
            if(!there)return new(Dragging.WebcamPick,-1,-1,null);
        }
        // The captions' own row, asked after the two above and before the line
        // itself — so the playhead stays grabbable where the two overlap.
        if(_trimming&&CaptionsUnder(point) is{}words)
        {
            (Dragging die,int chip)=words;
            bool there=InView(_position)&&Math.Abs(x-X(_position))<=12;
            if(_blade)return new(Dragging.Blade,-1,-1,null);
            // The chip index is checked against _saidChips before it is read. An out-of-range chip
            // falls through to the pick or the playhead.
            if(die is Dragging.CaptionsStart or Dragging.CaptionsEnd&&
                chip>=0&&chip<_saidChips.Count)
            {
                double cut=_saidChips[chip].From,kept=_saidChips[chip].To;
                double grip=X(die==Dragging.CaptionsEnd?kept:cut);
                if(!there||Math.Abs(x-grip)<Math.Abs(x-X(_position))+2)
                    return new(die,-1,-1,null);
            }
            if(!there)return new(Dragging.CaptionsPick,-1,-1,null);
        }
        Line? row=LineAtY(point.Y);
        // Off every line, only the playhead can be grabbed.
        if(row is null)return InView(_position)&&Math.Abs(x-X(_position))<=12
            ?new(Dragging.Scrub,-1,-1,null):new(Dragging.None,-1,-1,null);
        {
            return On(row,()=>RowHit(point,keys));
        }
    }

    /// <summary>What a press amounts to on one line.</summary>
    Hit RowHit(Point point,KeyModifiers keys)
    {
        double x=point.X;
        Rect track=Track;
        // The 2 px slack above and below makes thin rows easier to hit.
        bool Within(double high)=>point.Y>=track.Y-2&&point.Y<=track.Y+high+2;
        // The full band runs to the seam with the row beneath.
        bool InBand=point.Y>=track.Y-2&&point.Y<=track.Bottom+1;
        (double from,double to)[]drawn=Drawn();
        // The blade acts wherever the pointer is over a clip, grips included.
        if(_blade&&_trimming&&InBand&&PieceAt(Seconds(x))>=0)
            return new(Dragging.Blade,-1,-1,null);
        // The fade handles are asked first; the nearest one wins, the clip under the
        // pointer by a little.
        if(_trimming&&_pieces.Count>0&&!_line.Folded)
        {
            int over=PieceAt(Seconds(x));
            Hit? curve=null;double strength=double.MaxValue;
            for(int piece=0;piece<_pieces.Count;piece++)
                foreach(bool end in new[]{false,true})
                {
                    if(!HasFadeHandle(piece,end))continue;
                    Point stamp=FadeHandle(piece,end,drawn);
                    if(Math.Abs(point.Y-stamp.Y)>8)continue;

                    double more=Math.Abs(x-stamp.X);
                    // A handle on the clip under the pointer counts half a pixel nearer, so it
                    // wins a tie with its neighbour's handle.
                    double reach=more-(piece==over?0.5:0);
                    if(more<=8&&reach<strength)
                    {
                        strength=reach;
                        curve=new(end?Dragging.FadeOut:Dragging.FadeIn,-1,piece,null);
                    }
                }
            if(curve is{} found)return found;
        }
        bool onPlayhead=InView(_position)&&Math.Abs(x-X(_position))<=12;
        // Where several heads meet the pointer, the playhead steps aside.
        if(onPlayhead&&_trimming)
        {
            Head[]heads=HeadsNear(x,point.Y,true);
            // Where two or more heads meet at the pointer, one of them is grabbed instead of the
            // playhead.
            if(heads is{Length:>1})onPlayhead=false;
        }
        if(onPlayhead&&InBand)
        {
            double head=X(_position);
            for(int piece=0;piece<drawn.Length&&onPlayhead;piece++)
            {
                double from=X(drawn[piece].from),to=X(drawn[piece].to);
                // Inside a clip whose edge lies within 1 px of the playhead, on the inner side,
                // the pointer goes to that edge, not the playhead.
                if(x>from&&x<to&&(Math.Abs(head-from)<=1&&x>head||Math.Abs(head-to)<=1&&x<head))
                    onPlayhead=false;
            }
        }
        if(_trimming&&InBand)
        {
        Hit edge=new(Dragging.None,-1,-1,null);double strength=double.MaxValue;
        for(int i=0;i<drawn.Length;i++)
        {
            // The grip reaches at most 7 px into the clip, and never more than a third of its
            // drawn width. A narrow clip therefore keeps a middle part for moving.
            double inset=Math.Min(7,(X(drawn[i].to)-X(drawn[i].from))/3);
            foreach(bool trailing in new[]{false,true})
            {
                double at=trailing?drawn[i].to:drawn[i].from;
                if(!InView(at))continue;
                double cursor=X(at);
                // An edge that does not meet its neighbour reaches out a little past it.
                bool withGap=!Meets(i,trailing);
                double dx=trailing?cursor-x:x-cursor;
                // An edge is hit only from inside the clip, unless it has a gap beside it. Then it
                // also reaches 7 px outward.
                if(dx>inset||dx<(withGap?-7:0))continue;
                double s=Math.Abs(dx);
                if(s>=strength)continue;
                // Next to the playhead, the outer side of an edge belongs to the playhead.
                if(onPlayhead&&dx<0)continue;

                strength=s;
                // Control on a clip without a picture stretches it; otherwise the edge trims.
                edge=keys.HasFlag(KeyModifiers.Control)&&_pieces[i].Picture is null
                    ?new(trailing?Dragging.StretchEnd:Dragging.StretchStart,-1,i,null)
                    :new(trailing?Dragging.TrimEnd:Dragging.TrimStart,-1,i,null);
            }
        }
        // Like the range grips, the edge must be nearer than the playhead, with 2 px in the edge's
        // favour.
        if(edge.What!=Dragging.None&&(!onPlayhead||strength<Math.Abs(x-X(_position))+2))
            return edge;
        }
        if(_trimming&&!onPlayhead&&!_line.Folded)
        {
            int piece=PieceAt(Seconds(x));
            if(piece>=0&&Within(SeenHigh(piece))&&!_pieces[piece].Sound&&
                Math.Abs(point.Y-OpacityY(_pieces[piece]))<=4)
                return new(Dragging.Opacity,-1,piece,null);
        }
        // A level is a line, and it is grabbed where the line is drawn.
        for(int lane=0;lane<_lanes.Count&&!onPlayhead;lane++)
            if(LevelHere(lane,point) is>=0 and int piece)
                return new(Dragging.Level,lane,piece,null);
        if(onPlayhead)
            return new(Dragging.Scrub,-1,-1,null);
        if(_trimming)
        {
            // Searched from the last clip so the one drawn on top is moved.
            for(int i=drawn.Length-1;i>=0;i--)
                if(x>X(drawn[i].from)&&x<X(drawn[i].to)&&
                    Within(_line.Folded?BodyHigh(_pieces[i]):RowHeight(_line)))
                    // Alt on a clip slips what it plays; otherwise the press may become a move.
                    return new(keys.HasFlag(KeyModifiers.Alt)?Dragging.Slip:Dragging.MaybeMove,-1,i,null);
        }
        return new(Dragging.None,-1,-1,null);
    }

    /// <summary>
    /// -1 when nothing is held or the held clip is no longer among _pieces.
    /// </summary>
    int HeldIndex=>_holding is null?-1:_pieces.IndexOf(_holding);

    /// <summary>Puts the playhead back where it was at the press, kept inside the held
    /// clip or the edit.</summary>
    void KeepTheHead(Piece piece)
    {
        if(double.IsNaN(_headAtPress))return;

        double keep=_headAtPress;
        // Kept inside the held clip, half a frame short of its end. The Math.Max keeps the range
        // valid when the clip is shorter than half a frame.
        if(_headInHeld)keep=Math.Clamp(keep,piece.At,Math.Max(piece.At,piece.End-FrameSeconds/2));
        else if(_headInEdit&&keep>=ContentEnd)keep=Math.Max(0,ContentEnd-FrameSeconds/2);
        _position=keep;
    }

    /// <summary>Asks for the frame at a moment to be shown.</summary>
    void SayPeek(double at)=>Raise(()=>PeekRequested?.Invoke(at));

    /// <summary>After a start edge was dragged on a joined clip, lays the leads back
    /// as they were at the press and keeps the playhead.</summary>
    void CloseUpTheStart()
    {
        if(!(_dragging is Dragging.TrimStart or Dragging.StretchStart)||
            !Magnetic(_holding)||!_pressJoined||_pressLeads is not{} was||_holding is not{}first)
        {
            _pressAts=null;_pressLeads=null;return;
        }
        // The 0.0005 s tolerance treats a head standing on the clip's start as inside it.
        bool ended=_dragging==Dragging.StretchStart||_headInHeld&&_headAtPress<first.At-.0005;
        // Relay puts the leads back as they were at the press before Hold runs. KeepTheHead then
        // measures against the restored clip.
        Relay(was);Hold();
        KeepTheHead(first);
        if(ended)_position=first.At;
        InvalidateVisual();Raise(()=>RangeChanged?.Invoke());
        // Both press records are cleared on every path, so the next drag starts fresh.
        _pressAts=null;_pressLeads=null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts anything here.
        PointerPoint pressed=e.GetCurrentPoint(this);if(!pressed.Properties.IsLeftButtonPressed)return;
        _pressPointer=e.Pointer;HoldTheSlimRows();
        // Holding Control at the press turns snapping off for the whole drag.
        _unsnapped=e.KeyModifiers.HasFlag(KeyModifiers.Control);
        Point point=e.GetPosition(this);double x=point.X;
        if(_trimming&&GearAt(point) is{}gear)
        {
            PressGear(gear);
            e.Handled=true;return;
        }
        Hit hit=AsScrub(Hitting(point,e.KeyModifiers));
        // The zoom band: one press moves its view, and nothing else.
        if(hit.What is Dragging.View or Dragging.ViewStart or Dragging.ViewEnd)
        {
            // A double click on the bar shows the whole timeline.
            if(e.ClickCount>=2){ShowWhole();e.Handled=true;return;}
            // A click off the thumb centres it where the click is; a press on it takes hold.
            double local=BarSeconds(x);
            _barEnds=(ViewFrom,ViewTo);
            if(hit.What==Dragging.View&&(local<ViewFrom||local>ViewTo))
                ShowView(local-(ViewTo-ViewFrom)/2,ViewTo-ViewFrom);
            // The grab offset inside the thumb, so the drag keeps the thumb under the same point.
            _barHeld=local-ViewFrom;_lookedAt=Environment.TickCount64;
            _dragging=hit.What;e.Pointer.Capture(this);e.Handled=true;
            InvalidateVisual();return;
        }
        if(hit.What==Dragging.AddTrack){AddTrack(_lines.Count);e.Handled=true;return;}
        if(hit.What is Dragging.RangeStart or Dragging.RangeEnd or Dragging.RangeDraw)
        {
            PressRange(hit.What,point);
            e.Pointer.Capture(this);e.Handled=true;return;
        }
        if(hit.What==Dragging.None&&PressRuler(point,e.ClickCount))
        {
            e.Pointer.Capture(this);e.Handled=true;return;
        }
        // A head: its own key when one was hit, the line's body otherwise.
        if(hit.What==Dragging.Head)
        {
            // A nonzero key goes to that key; zero falls to the body below.
            if(hit.On is{}onRow&&hit.Piece!=0)PressHead((HeadKey)hit.Piece,onRow,hit.Lane);
            else if(hit.On is{}at)
            {
                bool add=e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                    ||e.KeyModifiers.HasFlag(KeyModifiers.Control);
                PickLine(at,add);
                // A press on the body picks it; pulled, the line can be moved.
                if(!add&&_trimming&&_lines.Count>1)
                {
                    Line row=at;double from=point.Y;
                    _trackHeld=row;_trackPressY=from;_trackMoved=false;
                    _trackTo=-1;_dragging=Dragging.Track;e.Pointer.Capture(this);
                }
            }
            else
            {
                if(_trimming&&OnInputsRow(e.GetPosition(this).Y))PickInputs(0);
                else if(_trimming&&OnWebcamRow(e.GetPosition(this).Y))PickTheWebcam();
                else if(_trimming&&OnCaptionsRow(e.GetPosition(this).Y))PickTheCaptions();
            }
            e.Handled=true;return;
        }
        // The mark folds up and down like a disclosure triangle.
        if(hit.What==Dragging.Fold)
        {
            if(hit.On is{}row)FoldLine(row,!row.Folded);
            e.Handled=true;return;
        }
        Line? line=hit.On??LineAtY(point.Y);
        if(line is{})_pressedLine=line;
        _dragLine=line??Bottom;
        // The press is handled in the context of the line it landed on, or the bottom line.
        On(_dragLine,()=>Press(e,point,hit));
    }

    void Press(PointerPressedEventArgs e,Point point,Hit hit)
    {
        double x=point.X;

        if(_trimming&&(e.KeyModifiers.HasFlag(KeyModifiers.Control)||e.KeyModifiers.HasFlag(KeyModifiers.Shift))&&
            hit.What is Dragging.MaybeMove or Dragging.Opacity&&
            hit.Piece>=0&&hit.Piece<_pieces.Count)
        {
            // One clip excluded or added is the whole gesture; with Shift the run up
            // to it is picked.
            if(e.KeyModifiers.HasFlag(KeyModifiers.Shift))PickRunTo(_pieces[hit.Piece]);
            else TogglePiece(_pieces[hit.Piece]);
            e.Handled=true;return;
        }

        // The state as it was before the press.
        _pressState=Snapshot();

        // Holding a level or an opacity line drags it up and down.
        if(hit.What==Dragging.Level||hit.What==Dragging.Opacity)
        {
            _dragging=hit.What;Cursor=new(StandardCursorType.SizeNorthSouth);
            _levelLane=hit.What==Dragging.Level?hit.Lane:-1;
            _holding=_pieces[hit.Piece];
            if(hit.What==Dragging.Level)
            {
                _levelAll=e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                SetLevelFrom(hit.Lane,point.Y);
            }
            else
            {
                if(!IsPicked(_holding)||PickedCount<=1)Pick(_holding);
                SetOpacityFrom(point.Y);
            }
            e.Pointer.Capture(this);e.Handled=true;return;
        }

        _pressX=x;
        _pressAt=SecondsFree(x);
        _filmShift=0;
        // Heads are remembered only when two or more meet at the press.
        _pressSeek=SeekFrom(x,point.Y);_pressHeads=HeadsNear(x,point.Y,true)is{Length:>1}two?two:null;
        _snappedTo=double.NaN;
        _holding=hit.Piece>=0&&hit.Piece<_pieces.Count?_pieces[hit.Piece]:null;

        // The blade splits what is under it — by the row where it is pressed —
        // and the press becomes the drag of the cut's grip, so one gesture does both.
        if(hit.What==Dragging.Blade)
        {
            // The cut goes to the row under the press: inputs, webcam, captions, or the line
            // itself.
            double cut=BladeAt(Seconds(x));
            if(OnInputsRow(point.Y))SplitInputs(cut);
            else if(OnWebcamRow(point.Y))SplitWebcam(cut);
            else if(OnCaptionsRow(point.Y))SplitCaptions(cut);
            else SplitAt(cut);
            _dragging=Dragging.Blade;e.Pointer.Capture(this);e.Handled=true;InvalidateVisual();return;
        }

        // Zoomed, the held span is 0. The step is 2% of it, e.g. 0.2 s of a 10 s span.
        _heldSpan=Zoomed?0:ShownSpan;
        _heldStep=_heldSpan*0.02;
        _heldCap=MostRoom;
        _dragging=hit.What==Dragging.None?Dragging.Scrub:hit.What;
        switch(hit.What)
        {
            case Dragging.None:
                // An empty line is nothing to drag; the press just moves to its moment.
                Position=_pressSeek;SaySeek(_pressSeek,true);
                if(point.Y>=22&&!ScrubOnly){Pick(null);if(LineAtY(point.Y) is{})
                {int gap=GapAt(Seconds(x));_gapPicked=gap>=0?_pieces[gap]:null;}}break;
            case Dragging.TrimStart:
            case Dragging.TrimEnd:
            case Dragging.StretchStart:
            case Dragging.StretchEnd:
            {
                // 2 for Shift, 1 for Control, 0 for neither; Shift wins when both are held. Only a
                // plain press picks the clip at once.
                _pickOnLet=e.KeyModifiers.HasFlag(KeyModifiers.Shift)?2:
                    e.KeyModifiers.HasFlag(KeyModifiers.Control)?1:0;
                if(_pickOnLet==0)Pick(_holding);
                _pressIn=_holding?.In??0;_pressSpeed=_holding?.Speed??1;
                // Where every clip lay at the press.
                _pressAts=_pieces.Select(piece=>piece.At).ToArray();
                _pressLeads=Leads();_pressJoined=JoinedOn(HeldIndex);
                // Where the playhead stood at a trim, to be kept on release.
                _headAtPress=_dragging is Dragging.TrimStart or Dragging.TrimEnd
                    ?_position:double.NaN;
                // The 0.0005 s tolerance again counts a head on the clip's start as inside it.
                _headInHeld=_holding is{}&&_position>=_holding.At-0.0005&&_position<_holding.End;
                _headInEdit=_position<ContentEnd;
                break;
            }
            case Dragging.MaybeMove:
                // Dragging one of a range carries the whole range.
                if(_holding is{}&&IsPicked(_holding)&&PickedCount>1){FirstOf(_holding);_aloneOnLet=true;}
                else Pick(_holding);
                // A double click opens a text clip's words, or an ink clip's drawing.
                if(e.ClickCount==2&&_holding is{Text:{}}hold)Raise(()=>TextOpened?.Invoke());
                else if(e.ClickCount==2&&_holding is{Ink:not null}inked)
                    Raise(()=>InkOpened?.Invoke());
                // Where in the clip it was grabbed, so the clip keeps that point under the
                // pointer.
                _grabbed=_pressAt-(_holding?.At??0);
                _carryFrom=null;_carriedFrom.Clear();_madeByCarry=null;
                break;
            case Dragging.Slip:
                Pick(_holding);
                _pressIn=_holding?.In??0;
                break;
            case Dragging.InputsStart:
            case Dragging.InputsEnd:
            case Dragging.InputsPick:
                (Dragging die,int over)?sound=InputsUnder(point);
                // -1 when no range is under the point; the pick then falls back to range 0.
                _inputsHeld=sound?.over??-1;
                PickInputs(sound?.over??0);
                break;
            case Dragging.WebcamStart:
            case Dragging.WebcamEnd:
            case Dragging.WebcamPick:
                (Dragging die,int over)?face=WebcamUnder(point);
                _webcamHeld=face?.over??-1;
                PickWebcam(face?.over??0);
                break;
            case Dragging.CaptionsStart:
            case Dragging.CaptionsEnd:
            case Dragging.CaptionsPick:
                (Dragging die,int over)?words=CaptionsUnder(point);
                PressCaptions(words?.over??-1,_pressAt);
                break;
        }
        Cursor=CursorFor(point,e.KeyModifiers);
        // Scrubbing is reported on every press that reaches this point, whatever the drag.
        SayScrubbing(true);
        e.Pointer.Capture(this);e.Handled=true;InvalidateVisual();
    }
}
