/*
 * Builds the island's height field and region labels from procedural noise, in coordinates centred
 * on the island (InRealmWorld alone takes world coordinates, offset by CenterX/CenterZ). Sample is
 * the main path: it warps the point, picks a region by warped angle, takes that region's height,
 * blends the south-west seam, adds spires, shapes coast and seabed, then layers ridges, the
 * summit, sea stacks and optional site flattening before deriving region and surface masks. The
 * Ridges array is shared state whose gate fields are filled once, lazily, by EnsureRidges under a
 * lock; GatePos and ApplyRidges call it first.
 */
using System;

namespace RavenIsle {
public static class IsleTerrain {
   public const float CenterX=0f, CenterZ=-14000f;
 public const float Water=30f, IslandRadius=560f, SeaRadius=1600f, RealmRadius=1750f, SummitTop=140f, SummitCliff=112f;
 public const double BorderNE=45, BorderES=135, BorderSW=-135, BorderWN=-45;
 public const float GateRadius=330f, NotchHalfWidth=9f;
 public const double GateLanding=10;
 /// <summary>
 /// RidgeInfo reads only fields set by the Ridges initializer, so it needs no EnsureRidges call;
 /// s_ridgesReady is volatile for the double-checked lock in EnsureRidges.
 /// </summary>
 public static int RidgeCount=>Ridges.Length; public static void RidgeInfo(int i,out double angle,out IsleRegion a,out IsleRegion b,out bool gate){var r=Ridges[i];angle=r.Angle;a=r.A;b=r.B;gate=r.Gate;} static volatile bool s_ridgesReady;
 public const float ArenaRadius=52;
 /// <summary>
 /// ember picks Ridges[0] (135°, Landing/Ashfields), otherwise Ridges[1] (45°,
 /// Ashfields/Frostpeak).
 /// </summary>
 public static void GatePos(bool ember,out double x,out double z,out double yaw){EnsureRidges();var r=Ridges[ember?0:1];x=r.GateX;z=r.GateZ;yaw=r.GateFacing;}
 public static bool InRealmWorld(float wx,float wz){float dx=wx-CenterX,dz=wz-CenterZ;return dx*dx+dz*dz<RealmRadius*RealmRadius;}
 /// <summary>
 /// Atan2(x,z) makes 0° point along +z and 90° along +x. AngDist gives an unsigned gap of 0..180,
 /// so AngDist(170,-170)=20. AngDiff gives a signed gap folded into -180..180, so
 /// AngDiff(-170,170)=20.
 /// </summary>
 public static double AngleDeg(double x,double z){double a=Math.Atan2(x,z)*180/Math.PI;return a;} public static double AngDist(double a,double b){double d=Math.Abs(a-b)%360; return d>180?360-d:d;} public static double AngDiff(double a,double b){double d=(a-b)%360;if(d>180)d-=360;if(d<-180)d+=360;return d;}
 /// <summary>
 /// Borders, coast and ridges are tested on these warped coordinates, so they wander instead of
 /// following straight lines and circles.
 /// </summary>
 public static void Warp(double x,double z,out double wx,out double wz){wx=x+62*IsleNoise.Fbm(x/300+7.3,z/300-1.9,3)+14*IsleNoise.Noise(x/90-3,z/90+5);wz=z+62*IsleNoise.Fbm(x/300-4.4,z/300+8.2,3)+14*IsleNoise.Noise(x/90+9,z/90-2);}
 /// <summary>
 /// Noise is sampled on a circle through sin/cos, so the radius joins up smoothly at ±180°. The
 /// Smooth terms then cut fixed notches (180°, -98°) and push out points (4°, 112°, -158°), each
 /// fading over the given width in degrees.
 /// </summary>
 public static double CoastRadius(double th){double a=th*Math.PI/180,s=Math.Sin(a),c=Math.Cos(a);
  double R=IslandRadius
   +45*IsleNoise.Fbm(s*1.7+3.1,c*1.7-2.2,4)
   +18*IsleNoise.Fbm(s*6+11,c*6+7,2);                      // small bays/points
  // notches and points
  R-=92*IsleNoise.Smooth(1-AngDist(th,180)/15);R-=55*IsleNoise.Smooth(1-AngDist(th,-98)/9);R+=34*IsleNoise.Smooth(1-AngDist(th,4)/28);R+=28*IsleNoise.Smooth(1-AngDist(th,112)/14);
  R+=22*IsleNoise.Smooth(1-AngDist(th,-158)/10);
  return R;}
 public static IsleRegion LandRegionW(double thw){
  // Quadrants in warped degrees: [-45,45) Frostpeak, [45,135) Ashfields, the wrap from 135 to -135
  // Landing, the rest Mistwood. For example, 170 gives AngDiff(170,135)=35≥0 and
  // AngDiff(170,-135)=-55<0, so Landing.
  if(AngDiff(thw,BorderWN)>=0&&AngDiff(thw,BorderNE)<0)return IsleRegion.Frostpeak;if(AngDiff(thw,BorderNE)>=0&&AngDiff(thw,BorderES)<0)return IsleRegion.Ashfields;if(AngDiff(thw,BorderES)>=0&&AngDiff(thw,BorderSW)<0)return IsleRegion.Landing;return IsleRegion.Mistwood;}
 /// <summary>
 /// Runs a full Sample with sites, so the result can also be Sea or Summit.
 /// </summary>
 public static IsleRegion RegionOf(double x,double z)=>Sample(x,z).Region;
 // per-region height
 public static double RegionHeight(IsleRegion reg,double x,double z,double r){
  switch(reg){
   case IsleRegion.Landing: {
     double h=38+6*IsleNoise.Fbm(x/110+4,z/110+1,3)+2.5*IsleNoise.Fbm(x/30,z/30,2)+10*IsleNoise.SmoothRange(330,130,r);
     // Carves up to 5.5 units down within about 26 units of the creek line.
     double creek=CreekDistance(x,z);return h-5.5*IsleNoise.Smooth(1-creek/26);}
  case IsleRegion.Mistwood: return 40+9*IsleNoise.Fbm(x/120-3,z/120+8,3)+16*Math.Pow(IsleNoise.Ridged(x/70+2,z/70-6,3),2.2)+8*IsleNoise.SmoothRange(330,130,r);
  case IsleRegion.Ashfields: return 61+6*IsleNoise.Fbm(x/85+9,z/85+2,3)+3.5*Math.Abs(IsleNoise.Noise(x/18+1,z/18+3))+7*IsleNoise.SmoothRange(330,130,r)+Craters(x,z);
  case IsleRegion.Frostpeak: return 86+7*IsleNoise.Fbm(x/100-6,z/100-4,3)+3*IsleNoise.Ridged(x/35,z/35,2)+40*IsleNoise.SmoothRange(430,120,r);
  case IsleRegion.Summit: return SummitTop;default:return 20;}}
 // volcanic craters: x, z, radius, bowl depth
 static readonly double[,] CraterList={{430,-95,46,9},{190,115,30,7},{360,230,34,8}};
 // creek on the landing: centerline points
 static readonly double[,] CreekPts={{25,-150},{45,-215},{20,-290},{-18,-350},{-6,-405},{6,-470}};
 // rock spires: x, z, radius, height
 static readonly double[,] SpireList={{-300,-55,14,46},{-372,40,11,34},{-245,135,13,52},{-440,-170,9,30},{-200,-225,10,38},{-445,150,12,36},{-170,255,8,28},{-352,240,11,42},{-495,-45,8,26},{-235,30,9,32},{-395,-10,7,24},{-292,-245,9,30},{-150,120,7,22},{-520,70,7,24}};
 // sea stacks: x, z, radius, height
 static readonly double[,] StackList={{560,140,9,42},{600,-90,7,30},{470,380,10,50},{110,660,8,46},{-240,590,9,52},{520,300,6,28},{-60,700,6,30},{-640,-260,7,24},{380,-470,8,34}};
 /// <summary>
 /// Craters farther than 1.8 radii on either axis are skipped. The distance is jittered by noise,
 /// the rim is a Gaussian bump of height 6 peaking at d=r, and the bowl depth comes from the
 /// table's fourth column.
 /// </summary>
 static double Craters(double x,double z){double add=0;for(int i=0;i<CraterList.GetLength(0);i++){double dx=x-CraterList[i,0],dz=z-CraterList[i,1],r=CraterList[i,2];if(Math.Abs(dx)>r*1.8||Math.Abs(dz)>r*1.8)continue;double d=Math.Sqrt(dx*dx+dz*dz)*(1+0.08*IsleNoise.Noise(dx/10+i,dz/10));
   double rim=6*Math.Exp(-Math.Pow((d-r)/(r*0.18),2)),bowl=-CraterList[i,3]*IsleNoise.Smooth(1-d/r);add+=rim+bowl;}return add;}
 /// <summary>
 /// Uses a plain circle of 0.55 of the crater radius, without the noise used in Craters; for the
 /// first crater that is 25.3 units.
 /// </summary>
 public static bool InCraterLake(double x,double z){for(int i=0;i<CraterList.GetLength(0);i++){double dx=x-CraterList[i,0],dz=z-CraterList[i,1];if(dx*dx+dz*dz<Math.Pow(CraterList[i,2]*0.55,2))return true;}return false;}
 /// <summary>
 /// Takes the minimum over the five segments between the six points, then adds up to 4 units of
 /// noise.
 /// </summary>
 static double CreekDistance(double x,double z){double d=1e9;for(int i=0;i+1<CreekPts.GetLength(0);i++)d=Math.Min(d,IsleLayout.DistToSegment(x,z,CreekPts[i,0],CreekPts[i,1],CreekPts[i+1,0],CreekPts[i+1,1]));return d+4*IsleNoise.Noise(x/20,z/20);}
 /// <summary>
 /// Returns -1e9 when no pillar is near, so callers using Math.Max keep their height. The profile q
 /// is squared and scaled by the height column on top of baseY.
 /// </summary>
 static double Pillars(double[,] list,double x,double z,double baseY){double h=-1e9;for(int i=0;i<list.GetLength(0);i++){double dx=x-list[i,0],dz=z-list[i,1],r=list[i,2];if(Math.Abs(dx)>r*2.5||Math.Abs(dz)>r*2.5)continue;double d=Math.Sqrt(dx*dx+dz*dz),n=1+0.22*IsleNoise.Noise(dx/3+i*7,dz/3-i),q=IsleNoise.Smooth(1-(d*n-r*0.55)/(r*1.2));h=Math.Max(h,baseY+list[i,3]*q*q*(1+0.08*IsleNoise.Noise(dz/2,dx/2)));}return h;}
 /// <summary>
 /// ASign and the Gate* fields are computed in EnsureRidges, not in the initializer.
 /// </summary>
 sealed class Ridge{public double Angle;public IsleRegion A,B;public bool Gate;public double Seed;public int ASign;public double GateX,GateZ,GateFacing;}
 static readonly Ridge[] Ridges={new Ridge{Angle=135,A=IsleRegion.Landing,B=IsleRegion.Ashfields,Gate=true,Seed=2},new Ridge{Angle=45,A=IsleRegion.Ashfields,B=IsleRegion.Frostpeak,Gate=true,Seed=1},new Ridge{Angle=-45,A=IsleRegion.Mistwood,B=IsleRegion.Frostpeak,Gate=false,Seed=4}};
 /// <summary>
 /// RegionCentreAngle is indexed by the IsleRegion integer value.
 /// </summary>
 static readonly double[] RegionCentreAngle={0,180,-90,90,0,0}; static readonly object s_lock=new object();
 /// <summary>
 /// The flag is set only after every ridge is filled, so callers that see it true skip the lock and
 /// still read complete gate data.
 /// </summary>
 static void EnsureRidges(){if(s_ridgesReady)return;lock(s_lock){if(s_ridgesReady)return;
  // ASign is +1 when region A's centre angle lies on the side of increasing angle from the ridge,
  // otherwise -1.
  foreach(var r in Ridges){r.ASign=AngDiff(RegionCentreAngle[(int)r.A],r.Angle)>0?1:-1;
   // Searches a 141×141 grid of unwarped points around GateRadius on the ridge angle. Each point
   // is warped and costed by its arc offset from the ridge plus its radial offset from GateRadius,
   // so the gate sits where the warped ridge actually crosses that radius.
   if(r.Gate){double best=1e9,bx=0,bz=0;double ar=r.Angle*Math.PI/180;double px=GateRadius*Math.Sin(ar),pz=GateRadius*Math.Cos(ar);for(double dx=-70;dx<=70;dx++)for(double dz=-70;dz<=70;dz++){var cx=px+dx;var cz=pz+dz;double wx,wz;Warp(cx,cz,out wx,out wz);double rw=Math.Sqrt(wx*wx+wz*wz);double cost=Math.Abs(AngDiff(AngleDeg(wx,wz),r.Angle)*Math.PI/180*rw)+Math.Abs(rw-GateRadius);if(cost<best){best=cost;bx=cx;bz=cz;}}
    // The tangent n points toward increasing angle and is flipped by ASign so it faces the A side.
    // GateFacing is therefore the heading of -n, toward region B.
    r.GateX=bx;r.GateZ=bz;double th=AngleDeg(bx,bz)*Math.PI/180;double nx=Math.Cos(th),nz=-Math.Sin(th);if(r.ASign<0){nx=-nx;nz=-nz;}r.GateFacing=AngleDeg(-nx,-nz);
   }}s_ridgesReady=true;}}
 /// <summary>
 /// thw and rw are warped, while r is the unwarped radius passed on to RegionHeight.
 /// </summary>
 static double ApplyRidges(double h,double thw,double rw,double x,double z,double coastR,double r){
  // ridges cover the land only
  if(rw<72||rw>coastR+60)return h;
  EnsureRidges();
  // ang is a signed arc length in world units, not degrees; at rw=300 a 10° gap is about 52 units.
  // Ridges more than bandHalf+20 away are skipped.
  foreach(var ridge in Ridges){double ang=AngDiff(thw,ridge.Angle)*Math.PI/180*rw;double bandHalf=46+12*IsleNoise.Fbm(rw/80+ridge.Seed,ridge.Seed*3,2);if(Math.Abs(ang)>bandHalf+20)continue;
   // Starting from the higher neighbour keeps the wall above both regions.
   double ha=RegionHeight(ridge.A,x,z,r),hb=RegionHeight(ridge.B,x,z,r);double low=Math.Max(ha,hb);
   double wall=34+16*IsleNoise.Fbm(rw/70+ridge.Seed*5,ridge.Seed,3)+22*Math.Pow(IsleNoise.Ridged(rw/45+ridge.Seed,ridge.Seed*2,3),3);
   double peak=Math.Min(low+wall,148);
   double shore=IsleNoise.SmoothRange(coastR+60,coastR-10,rw);
   double core=Math.Pow(1-IsleNoise.Smooth(Math.Abs(ang)*(1+0.18*IsleNoise.Fbm(rw/14,ang/14+ridge.Seed,2))/bandHalf),1.35);
   double top=1.8*Math.Abs(IsleNoise.Noise(rw/11+ridge.Seed,ang/6))*core;
   double wallH=h+(peak-h)*core+top;
   // A ridge never lowers terrain, and shore fades it out past the coast.
   double ridgeH=Math.Max(h,IsleNoise.Lerp(h,wallH,shore));
   // Within about 16 units of GateRadius a pass is cut. For |sd|≤GateLanding, u=0 and lip is the
   // mid height of both sides, giving a flat floor 20 units wide. Toward gap it slopes to the
   // height of the region on that side.
   if(ridge.Gate){var gs=IsleNoise.SmoothRange(16,9,Math.Abs(rw-GateRadius));if(gs>0){double gap=bandHalf+16;double sd=ridge.ASign*ang;double mid=0.5*(ha+hb);double u=IsleNoise.Clamp01((Math.Abs(sd)-GateLanding)/(gap-GateLanding));double walk=0.6*u+0.4*IsleNoise.Smooth(u);double lip=sd>0?IsleNoise.Lerp(mid,ha,walk):IsleNoise.Lerp(mid,hb,walk);double gapH=Math.Abs(ang)<gap?lip:h;
     // continue skips the h=ridgeH assignment, so the gate blend stands.
     h=IsleNoise.Lerp(ridgeH,gapH,gs);continue;}}
   h=ridgeH;}
  return h;}
 public static double SummitCliffAt(double thw){double th=thw*Math.PI/180;return SummitCliff+20*IsleNoise.Fbm(Math.Sin(th)*1.6+5,Math.Cos(th)*1.6-3,3);}
 // central summit: flat top, crown ring, fall-off to the surrounding land, ramp up the north side
 static double ApplySummit(double h,double thw,double rw,double x,double z,double r){
  double apexR=SummitCliffAt(thw)+80;
  if(rw>apexR+10)return h;
  double th=thw*Math.PI/180;
  double crown=14+14*Math.Pow(IsleNoise.Ridged(Math.Sin(th)*3.2+1,Math.Cos(th)*3.2-2,3),2)+6*IsleNoise.Fbm(x/20,z/20,2);
  // Uses the unwarped angle, so the crown gap sits exactly on the +z axis, where the north ramp
  // runs.
  double notch=IsleNoise.Smooth(1-AngDist(AngleDeg(x,z),0)/14);
  crown*=1-notch;
  double plateauR=66+6*IsleNoise.Fbm(Math.Sin(th)*2+7,Math.Cos(th)*2,2);
  double top;
  // Inside ArenaRadius the top is flat at SummitTop.
  if(rw<ArenaRadius)top=SummitTop;
  else if(rw<plateauR)top=SummitTop+crown*IsleNoise.Smooth((rw-ArenaRadius)/(plateauR-ArenaRadius));
  else{double k=(rw-plateauR)/(apexR-plateauR);top=IsleNoise.Lerp(SummitTop+crown,h,IsleNoise.Smooth(Math.Pow(IsleNoise.Clamp01(k),0.8)));
   top+=4*Math.Abs(IsleNoise.Noise(rw/9,th*9))*(1-IsleNoise.Clamp01(k));}
  double res=Math.Max(h,top);
  // The ramp corridor is |x|<13 on the +z side, from radius 50 to apexR+30. Its foot height is the
  // Frostpeak height on the axis at r1.
  if(z>0&&Math.Abs(x)<13){double r0=50,r1=apexR+30;double p=IsleNoise.Clamp01((r-r0)/(r1-r0));double frostH=RegionHeight(IsleRegion.Frostpeak,0,r1,r1); // foot-of-ramp height
   double ramp=IsleNoise.Lerp(SummitTop,frostH,IsleNoise.Smooth(p)*0.35+p*0.65);double w=IsleNoise.SmoothRange(13,5,Math.Abs(x));
   if(r>r0&&r<r1)res=IsleNoise.Lerp(res,ramp,w);}
  return res;}
 public static IsleSample Sample(double x,double z){ return Sample(x,z,true); }
 public static IsleSample Sample(double x,double z,bool withSites){IsleSample s=new IsleSample();
  // rw0 (unwarped) drives region heights, while rw and th (warped) drive borders, coast, ridges
  // and summit.
  double rw0=Math.Sqrt(x*x+z*z);
   double wx,wz;Warp(x,z,out wx,out wz);double rw=Math.Sqrt(wx*wx+wz*wz);double th=AngleDeg(wx,wz);
  double coastR=CoastRadius(th);
  // inward is positive inland and negative seaward.
  double inward=coastR-rw;
  IsleRegion reg=LandRegionW(th);
  double h=RegionHeight(reg,x,z,rw0);
  // blend the SW seam between landing and mistwood
  double seam=AngDiff(th,BorderSW)*Math.PI/180*Math.Max(rw,60);
  if(Math.Abs(seam)<50&&(reg==IsleRegion.Landing||reg==IsleRegion.Mistwood)){double t=IsleNoise.Smooth((50-seam)/100);h=IsleNoise.Lerp(RegionHeight(IsleRegion.Mistwood,x,z,rw0),RegionHeight(IsleRegion.Landing,x,z,rw0),t);}
  if(reg==IsleRegion.Mistwood)h=Math.Max(h,Pillars(SpireList,x,z,h-2));
  double band=SeaFloor(-inward,rw0);
  bool ash=reg==IsleRegion.Ashfields||reg==IsleRegion.Frostpeak;
  // Ashfields and Frostpeak drop straight to the seabed over -3..7 units, giving cliffs. Other
  // regions get a beach capped near 28.8–33 that fades inland by 80 units, then blend to the
  // seabed within 6 units seaward.
  if(ash)h=IsleNoise.Lerp(band,h,IsleNoise.SmoothRange(-3,7,inward));
  else{h=IsleNoise.Lerp(Math.Min(28.8+4.2*IsleNoise.SmoothRange(-4,30,inward),h),h,IsleNoise.SmoothRange(14,80,inward));
   if(inward<0)h=IsleNoise.Lerp(band,h,IsleNoise.SmoothRange(-6,0,inward));}
  // The order matters: the summit after the ridges overrides them near the centre, and the stacks
  // and flattening come last.
  h=ApplyRidges(h,th,rw,x,z,coastR,rw0);
  h=ApplySummit(h,th,rw,x,z,rw0);
  // Stacks start from at most height 24, so they rise from the water, and Math.Max keeps higher
  // land.
  h=Math.Max(h,Pillars(StackList,x,z,Math.Min(h,24))); // sea stacks
  if(withSites)h=IsleLayout.ApplyFlatten(x,z,h);
  // A point is Sea only beyond 2 units seaward, and Summit within 10 units outside the cliff
  // radius. Sea points higher than 33 (Water is 30) take back their land region.
  IsleRegion region=inward<-2?IsleRegion.Sea:reg;
  if(rw<SummitCliffAt(th)+10)region=IsleRegion.Summit;
  if(region==IsleRegion.Sea&&h>33)region=reg;
  s.Height=(float)h;
  s.Region=region;
  // Lava sinks the surface by up to 1.6 units. With sites enabled it is first scaled by
  // IsleLayout.LavaAllowed.
  if(region==IsleRegion.Ashfields){double lava=LavaMask(x,z,inward,rw);if(withSites)lava*=IsleLayout.LavaAllowed(x,z);s.Lava=(float)lava;s.Height-=(float)(1.6*lava);}
  if(region==IsleRegion.Frostpeak||region==IsleRegion.Summit)s.Snow=(float)IsleNoise.Clamp01(0.32+0.25*IsleNoise.Fbm(x/40+2,z/40-7,2));
  if(region==IsleRegion.Mistwood)s.Vegetation=(float)IsleNoise.Clamp01(0.4+0.35*IsleNoise.Fbm(x/60+5,z/60+5,2));
 return s;}

/// <summary>
/// The default case covers every other region, including Summit, so Summit gets g=0 and a=1 even
/// though Sample sets Snow for it.
/// </summary>
public static void Mask(IsleSample s,out float g,out float a){switch(s.Region){case IsleRegion.Ashfields:g=0;a=s.Lava;break;case IsleRegion.Mistwood:g=0;a=s.Vegetation;break;case IsleRegion.Frostpeak:g=s.Snow;a=0;break;
          default:
           g=0;a=1;break;}}
 // seafloor: coast band, then deeper swell, falling to the abyss at the realm edge
 public static double SeaFloor(double outward,double r){ double b=2+26*IsleNoise.SmoothRange(0,160,outward)+22*IsleNoise.SmoothRange(160,650,outward); return IsleNoise.Lerp(Water-b,-150,IsleNoise.SmoothRange(1480,1660,r)); }
 /// <summary>
 /// d is the inward distance, so there is no lava within 25 units of the coast or inside radius
 /// 132. Veins form where the fbm is near zero, pools where a second fbm exceeds about 0.45, and
 /// both fade in between 25 and 45 inland.
 /// </summary>
 static double LavaMask(double x,double z,double d,double rw){if(d<25||rw<132)return 0;
  double f=IsleNoise.Fbm(x/140+31,z/140-12,3)+0.15*IsleNoise.Noise(x/25,z/25);
  double vein=IsleNoise.Smooth(1-Math.Abs(f)/0.05);
  double pool=IsleNoise.Smooth((IsleNoise.Fbm(x/60-4,z/60+9,2)-0.45)/0.07);
  return IsleNoise.Clamp01(Math.Max(vein,pool))*IsleNoise.SmoothRange(25,45,d);}
}
}
