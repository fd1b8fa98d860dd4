/*
 * Stand-in for the four Windows kernel32.dll calls that src/MainThreadPin.cs makes, done with Linux's
 * own calls and the processor folders under /sys/devices/system/cpu. The build compiles it into
 * kernel32.dll.so, the name under which .NET on Linux loads [DllImport("kernel32.dll")].
 */
#define _GNU_SOURCE
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
void *GetCurrentThread(void){return (void*)(intptr_t)-2;}
uintptr_t SetThreadAffinityMask(void *thread,uintptr_t mask){cpu_set_t old,set;uintptr_t before=0;CPU_ZERO(&set);
for(int i=0;i<64;i++)if(mask>>i&1)CPU_SET(i,&set);
if(sched_getaffinity(0,sizeof old,&old)||sched_setaffinity(0,sizeof set,&set))return 0;
for(int i=0;i<64;i++)if(CPU_ISSET(i,&old))before|=(uintptr_t)1<<i;return before;}
unsigned GetCurrentProcessorNumber(void){return sched_getcpu();}
/* A processor list such as "0-3,8" read from a file, as a mask. */
static uint64_t list(const char *path){FILE *f=fopen(path,"r");uint64_t mask=0;int from,to;char next;if(!f)return 0;
while(fscanf(f,"%d",&from)==1){to=from;if(fscanf(f,"%c",&next)==1&&next=='-'&&fscanf(f,"%d",&to)==1)fscanf(f,"%c",&next);
for(;from<=to&&from<64;from++)mask|=1ULL<<from;}fclose(f);return mask;}
/* A number read from a file, times 1024 for a "K" after it; -1 when there is none. */
static long number(const char *path){FILE *f=fopen(path,"r");long value=-1;char unit=0;if(!f)return -1;
if(fscanf(f,"%ld%c",&value,&unit)<1)value=-1;fclose(f);return unit=='K'?value<<10:value;}
/* The path of a processor's file, or of its cache's file when index is not -1. */
static char path[160];static const char *at(int cpu,int index,const char *name){
if(index<0)snprintf(path,sizeof path,"/sys/devices/system/cpu/cpu%d/%s",cpu,name);else snprintf(path,sizeof path,"/sys/devices/system/cpu/cpu%d/cache/index%d/%s",cpu,index,name);return path;}
int GetLogicalProcessorInformationEx(int relationship,unsigned char *buffer,uint32_t *length){
uint64_t cores[64],caches[64];long capacity[64],sizes[64];int coreCount=0,cacheCount=0;
for(int cpu=0;cpu<64;cpu++){if(access(at(cpu,-1,""),F_OK))continue;
uint64_t core=list(at(cpu,-1,"topology/core_cpus_list"));
if(!core)core=1ULL<<cpu;
int known=0;for(int i=0;i<coreCount;i++)known|=cores[i]==core;
if(!known){capacity[coreCount]=number(at(cpu,-1,"cpu_capacity"));cores[coreCount++]=core;}
for(int index=0;index<16;index++){if(number(at(cpu,index,"level"))!=3)continue;
uint64_t shared=list(at(cpu,index,"shared_cpu_list"));
known=!shared;for(int i=0;i<cacheCount;i++)known|=caches[i]==shared;if(known)continue;
sizes[cacheCount]=number(at(cpu,index,"size"));caches[cacheCount++]=shared;}}
uint32_t need=coreCount*48+cacheCount*56;
if(!buffer||*length<need){*length=need;return 0;}
memset(buffer,0,need);*length=need;
/* A core's efficiency class is the number of distinct lower capacities among the cores. */
for(int i=0;i<coreCount;i++,buffer+=48){int rank=0;
for(int j=0;j<coreCount;j++){int first=1;for(int k=0;k<j;k++)first&=capacity[k]!=capacity[j];rank+=first&&capacity[j]<capacity[i];}
*(uint32_t*)buffer=0;*(uint32_t*)(buffer+4)=48;buffer[9]=capacity[i]<0?0:rank;memcpy(buffer+32,&cores[i],8);}
for(int i=0;i<cacheCount;i++,buffer+=56){uint32_t size=sizes[i];
*(uint32_t*)buffer=2;*(uint32_t*)(buffer+4)=56;buffer[8]=3;memcpy(buffer+12,&size,4);memcpy(buffer+40,&caches[i],8);}
return 1;}
